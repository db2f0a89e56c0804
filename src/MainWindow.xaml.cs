/*
 * Edits packed UI image files. Loading reads the whole file into fileDat and scans the table of
 * per-image headers that starts at byte 8. Each valid page is decoded from its run-length 16-bit
 * colour data into a BMP for preview, and the user may attach a replacement picture to it.
 * Generating rebuilds the file: untouched image packets are copied, replaced ones are re-encoded
 * by generatePicDat, and the header table is rewritten last, once every offset is known. The same
 * encoder builds single-image logo files and multi-frame animation files. fileDat, maxValidId,
 * url_array and currPageIndex are set by loading and read by paging and generating, so a UI file
 * must be loaded before either.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using Microsoft.Win32;

using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Runtime;

using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;

namespace VelvoLin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Field widths of a 16-bit colour word, matching how GetDataPicture unpacks it: blue in
        /// bits 0-4, green in bits 5-10, red in bits 11-15.
        /// </summary>
        const int B_BITS = 5;
        const int G_BITS = 6;
        const int R_BITS = 5;

        /// <summary>
        /// Each mask keeps the low n bits of a field after it is shifted down; for example G_MASK
        /// is 63 and R_MASK and B_MASK are 31.
        /// </summary>
        const int R_MASK = (1 << R_BITS) - 1;
        const int G_MASK = (1 << G_BITS) - 1;
        const int B_MASK = (1 << B_BITS) - 1;

        /// <summary>
        /// The upper 16 bits of a magic value give its kind and the lower 16 bits an index or
        /// variant. Per-image headers and their packets use UI_BMP_MAGIC_BASE OR'd with the slot
        /// index, so slot 5 must carry 0xE21D0005.
        /// </summary>
        const uint UI_BMP_MAGIC_BASE = 0xE21D0000;
        const uint SPI_FILE_MAGIC_BASE = 0x12FD0000;
        const uint SPI_FILE_MAGIC_MASK = 0xffff0000;

        /// <summary>
        /// SPECIAL_BIT is bit 5, value 32. In the pixel stream, a colour word with this bit set is
        /// followed by a repeat-count word, and SPECIAL_BIT_MASK clears the bit to recover the
        /// colour. generatePicDat places green at bit 6, so bit 5 is always zero in the colours it
        /// encodes.
        /// </summary>
        const int SPECIAL_BIT = 1 << B_BITS;
        const int SPECIAL_BIT_MASK = ~SPECIAL_BIT;

        /// <summary>
        /// Frees the GDI bitmap handle that ChangeBitmapToImageSource gets from GetHbitmap; the
        /// garbage collector does not release that handle.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        //结构体转为byte数组
        public byte[] StructToBytes(object obj)
        {
            // The byte count is the marshaled size of the struct. The struct is marshaled into
            // unmanaged memory and copied out into a new managed array, which gives the on-disk
            // layout of file and image headers.
            int size = Marshal.SizeOf(obj);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // Passing false is correct here because the freshly allocated buffer holds no
                // earlier structure that would need cleanup.
                Marshal.StructureToPtr(obj, buffer, false);
                byte[] bytes = new byte[size];
                Marshal.Copy(buffer, bytes, 0, size);
                return bytes;
            }
            finally
            {
                // Freed in finally so the unmanaged buffer is released even if marshaling throws.
                Marshal.FreeHGlobal(buffer);
            }
        }

        //byte数组转为结构体
        public object BytesToStruct(byte[] buf, int len, Type type)
        {
            // Copies the first len bytes into unmanaged memory and builds a new instance of type
            // from them. len must cover the type's marshaled size, and bytes past that size are
            // ignored.
            IntPtr buffer = Marshal.AllocHGlobal(len);
            try
            {
                Marshal.Copy(buf, 0, buffer, len);
                return Marshal.PtrToStructure(buffer, type);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Same as the overload above, but it writes into the given object instead of creating a
        /// new one.
        /// </summary>
        public void BytesToStruct(byte[] buf, int len, object rtn)
        {
            IntPtr buffer = Marshal.AllocHGlobal(len);
            try
            {
                Marshal.Copy(buf, 0, buffer, len);
                Marshal.PtrToStructure(buffer, rtn);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// Uses the whole array as input, so buf must be at least as long as the target's marshaled
        /// size.
        /// </summary>
        public void BytesToStruct(byte[] buf, object rtn)
        {
            BytesToStruct(buf, buf.Length, rtn);
        }
        public object BytesToStruct(byte[] buf, Type type)
        {
            return BytesToStruct(buf, buf.Length, type);
        }

        //DalreZo3D UI 文件内容
        byte[] fileDat = new byte[0];

        int[] id_array = new int[] { 1, 151, 7, 157, 289, 290, 18, 168 };

        /// <summary>
        /// -1 means no page is shown yet. nextPage searches from currPageIndex + 1, so -1 makes the
        /// first search start at slot 0.
        /// </summary>
        int currPageIndex = -1;
        
        //绘图页面文件地址
        string[] url_array = new string[0];
        /// <summary>
        /// One past the highest slot index whose header magic matched during loading. It bounds
        /// paging, url_array and generation. It is set to -1 after a multi-UI file is split.
        /// </summary>
        int maxValidId = 0;
        /// <summary>
        /// The stream behind the current old-page preview. loadPage closes it before the temporary
        /// BMP is written again under the same name.
        /// </summary>
        Stream m_ImageStream;

        /// <summary>
        /// Header magic written into a regenerated UI. Loading replaces it with the loaded file's
        /// own value.
        /// </summary>
        uint origUIMagicNumber = SPI_FILE_MAGIC_BASE | 12;



        public MainWindow()
        {
            InitializeComponent();
        }

        //导出所有图像
        private void exportAllImage(string path)
        {
            // Reads the UI file again, then decodes every valid slot to a BMP. Each BMP is saved
            // first in the application's base directory and then copied next to the UI file.
            StreamReader br;
            try
            {
                br = new StreamReader(textBoxOriginalUI.Text);
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to open UI file:" + textBoxOriginalUI.Text);
                return;
            }
            FileInfo fi = new FileInfo(textBoxOriginalUI.Text);
            fileDat = new byte[fi.Length];
            br.BaseStream.Read(fileDat, 0, fileDat.Length);
            br.Close();

            spi_file_head_t spi_h = new spi_file_head_t();
            byte[] headBytes = new byte[Marshal.SizeOf(spi_h)];

            Buffer.BlockCopy(fileDat, 0, headBytes, 0, Marshal.SizeOf(spi_h));
            spi_h = (spi_file_head_t)BytesToStruct(headBytes, Marshal.SizeOf(spi_h), spi_h.GetType());
            // Two header variants are accepted here, index 0x0c and 0x78 under
            // SPI_FILE_MAGIC_BASE. Page loading accepts only 0x0c.
            if (spi_h.magic_num == (SPI_FILE_MAGIC_BASE | 0x000c) || spi_h.magic_num == (SPI_FILE_MAGIC_BASE | 0x78))
            {
                origUIMagicNumber = spi_h.magic_num;
                buttonGenerateUI.IsEnabled = true;
                ui_head_t ui_h = new ui_head_t();

                // Headers sit at 8 + i * header size. A slot counts only if its ui_magic equals
                // UI_BMP_MAGIC_BASE + i, so empty or mismatched slots are skipped rather than
                // ending the scan.
                for (int i = 0; i < 2000; i++)
                {
                    headBytes = new byte[Marshal.SizeOf(ui_h)];
                    Buffer.BlockCopy(fileDat, 8 + i * Marshal.SizeOf(ui_h), headBytes, 0, Marshal.SizeOf(ui_h));
                    ui_h = (ui_head_t)BytesToStruct(headBytes, Marshal.SizeOf(ui_h), ui_h.GetType());

                    if (ui_h.ui_magic == i + UI_BMP_MAGIC_BASE)
                    {
                        // offset points at a packet header whose magic must repeat the slot index.
                        // file_size bytes of encoded pixels follow it.
                        if (ui_h.offset < fileDat.Length)
                        {
                            Buffer.BlockCopy(fileDat, ui_h.offset, headBytes, 0, Marshal.SizeOf(spi_h));
                            spi_h = (spi_file_head_t)BytesToStruct(headBytes, Marshal.SizeOf(spi_h), spi_h.GetType());
                            if (spi_h.magic_num != (UI_BMP_MAGIC_BASE | (uint)i))
                            {
                                MessageBox.Show("Picture data error:" + i);
                                continue;
                            }
                            byte[] pictureDat = new byte[spi_h.file_size];
                            Buffer.BlockCopy(fileDat, ui_h.offset + Marshal.SizeOf(spi_h), pictureDat, 0, (int)spi_h.file_size);


                            // Files of images with a nonzero position get a "__" prefix. For
                            // example, slot 3 at x 10, y 20 becomes "__3.3.10-20.bmp", and slot 1
                            // at 0,0 becomes "1.1.0-0.bmp".
                            string fileName = (ui_h.x_pos != 0 || ui_h.y_pos != 0 ? "__" : "") + i + "." + i + "." + ui_h.x_pos + "-" + ui_h.y_pos + ".bmp";

                            string exportFileName = System.IO.Path.GetDirectoryName(textBoxOriginalUI.Text) + "\\" + fileName;
                            //临时文件
                            string saveFileName = AppDomain.CurrentDomain.BaseDirectory + "\\" + fileName;

                            if (GetDataPicture(ui_h.x_width, ui_h.y_height, pictureDat, saveFileName))
                            {
                                // An existing file beside the UI file is left as it is; only the
                                // copy in the base directory is overwritten.
                                if (!File.Exists(exportFileName))
                                    File.Copy(saveFileName, exportFileName);
                            }


                        }
                        else
                            MessageBox.Show("Image offset error:" + i);

                    }
                }
            }
            else
                MessageBox.Show("Invalid UI file!");

        }

        //检查id对应的页面是否存在
        private bool pageExisted(int index)
        {
            // Reads header slot index straight from fileDat. The slot exists only when its magic
            // carries the same index. Callers keep index inside the range found at load time.
            ui_head_t t_ui_h = new ui_head_t();
            byte[] bytes1 = new byte[Marshal.SizeOf(t_ui_h)];
            Buffer.BlockCopy(fileDat, 8 + index * Marshal.SizeOf(t_ui_h), bytes1, 0, Marshal.SizeOf(t_ui_h));
            t_ui_h = (ui_head_t)BytesToStruct(bytes1, Marshal.SizeOf(t_ui_h), t_ui_h.GetType());
            if (t_ui_h.ui_magic == (UI_BMP_MAGIC_BASE | (uint)index))
            {
                return true;
            }
            return false;
        }

        //加载指定页面
        private void loadPage(int index)
        {
            // Indexes at or past maxValidId are ignored without a message, so gotoPage can pass
            // any number typed by the user.
            if (index >= maxValidId)
                return;

            spi_file_head_t t_spi_h = new spi_file_head_t();
            byte[] headBytes = new byte[Marshal.SizeOf(t_spi_h)];

            ui_head_t t_ui_h = new ui_head_t();
            byte[] bytes1 = new byte[Marshal.SizeOf(t_ui_h)];
            Buffer.BlockCopy(fileDat, 8 + index * Marshal.SizeOf(t_ui_h), bytes1, 0, Marshal.SizeOf(t_ui_h));
            t_ui_h = (ui_head_t)BytesToStruct(bytes1, Marshal.SizeOf(t_ui_h), t_ui_h.GetType());
            // The slot header and the packet it points to must both carry this index before
            // decoding. Otherwise an error is shown and the preview is left as it was.
            if (t_ui_h.ui_magic == (UI_BMP_MAGIC_BASE | (uint)index))
            {
                if (t_ui_h.offset < fileDat.Length)
                {
                    Buffer.BlockCopy(fileDat, t_ui_h.offset, headBytes, 0, Marshal.SizeOf(t_spi_h));
                    t_spi_h = (spi_file_head_t)BytesToStruct(headBytes, Marshal.SizeOf(t_spi_h), t_spi_h.GetType());
                    if (t_spi_h.magic_num != (UI_BMP_MAGIC_BASE | (uint)index))
                    {
                        MessageBox.Show("Picture data error:" + index);
                        return;
                    }
                    byte[] pictureDat = new byte[t_spi_h.file_size];
                    Buffer.BlockCopy(fileDat, t_ui_h.offset + Marshal.SizeOf(t_spi_h), pictureDat, 0, (int)t_spi_h.file_size);

                    // The previous preview keeps its file open through this stream. It must be
                    // closed before GetDataPicture writes the same temporary name again, or the
                    // save would hit a file in use.
                    if (m_ImageStream != null)
                    {
                        m_ImageStream.Close();
                        m_ImageStream.Dispose();
                        m_ImageStream = null;
                    }
                    imageOldPage.Source = null;
                    //保存临时文件
                    string fileName = checkBoxGenerateImage.IsChecked.Value ? "\\__" + index + ".bmp" : "\\__.temp.bmp";
                    string exportFileName = System.IO.Path.GetDirectoryName(textBoxOriginalUI.Text) + fileName;
                    if (GetDataPicture(t_ui_h.x_width, t_ui_h.y_height, pictureDat, exportFileName))
                    {
                        BitmapImage bi = new BitmapImage();
                        // The stream stays open in m_ImageStream while the BitmapImage uses it,
                        // and it is closed on the next load.
                        m_ImageStream = new FileStream(exportFileName, FileMode.Open);
                        bi.BeginInit();
                        bi.StreamSource = m_ImageStream;
                        bi.EndInit();

                        imageOldPage.Source = bi;
                        Thickness ms = new Thickness();
                        // Places the preview at the image's own screen position, shifted by a
                        // fixed 19,26 into the old-page preview area. buttonLoadPage_Click uses
                        // 19,378 for the new-page area.
                        ms.Left = t_ui_h.x_pos + 19;
                        ms.Top = t_ui_h.y_pos + 26;
                        ms.Right = 0;
                        ms.Bottom = 0;
                        imageOldPage.Margin = ms;
                    }
                    // Replacing or clearing a page is enabled only once a page has actually been
                    // decoded.
                    buttonLoaPage.IsEnabled = true;
                    buttonClearPage.IsEnabled = true;
                }
                else
                {
                    MessageBox.Show("Image offset error:" + index);
                }
            }
            else
                MessageBox.Show("Unable to generate picture:" + index);


        }

        //加载UI文件
        private void buttonLoadUI_Click(object sender, RoutedEventArgs e)
        {
            //打开文件
            OpenFileDialog dlg = new OpenFileDialog();
            // The dialog is cancelled or a file is chosen; on cancel the current state is kept.
            dlg.Filter = "(*.bin)|*.bin|All files(*.*)|*.*";
            if (dlg.ShowDialog() == true)
            {
                textBoxOriginalUI.Text = dlg.FileName;
            }
            else
                return;

            if (textBoxOriginalUI.Text.Length <= 0)
                return;

            StreamReader br;
            try
            {
                br = new StreamReader(textBoxOriginalUI.Text);
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to open UI file:" + textBoxOriginalUI.Text);
                return;
            }
            FileInfo fi = new FileInfo(textBoxOriginalUI.Text);
            fileDat = new byte[fi.Length];
            br.BaseStream.Read(fileDat, 0, fileDat.Length);
            br.Close();
            // The earlier UI's entries no longer match fileDat; Generate UI waits for this file to load.
            buttonGenerateUI.IsEnabled = false;

            spi_file_head_t spi_h = new spi_file_head_t();
            byte[] headBytes = new byte[Marshal.SizeOf(spi_h)];

            Buffer.BlockCopy(fileDat, 0, headBytes, 0, Marshal.SizeOf(spi_h));
            spi_h = (spi_file_head_t)BytesToStruct(headBytes, Marshal.SizeOf(spi_h), spi_h.GetType());
            // Only the 0x0c header variant is accepted for editing.
            if (spi_h.magic_num == (SPI_FILE_MAGIC_BASE | 0x000c))
            {
                // 分割文件
                if (spi_h.file_size + 8 < fi.Length)
                {
                    if (MessageBox.Show("It is detected that the file contains multiple UIs. The file will be expanded into multiple UI files. Do you want to continue?", "Question", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        string pathStr = System.IO.Path.GetDirectoryName(textBoxOriginalUI.Text);
                        string nameStr = System.IO.Path.GetFileNameWithoutExtension(textBoxOriginalUI.Text);
                        string extStr = System.IO.Path.GetExtension(textBoxOriginalUI.Text);
                        int cnt = 0;
                        // cnt walks from one UI to the next by file_size + 8. A header with the
                        // wrong magic stops the split with a message.
                        while (cnt < fi.Length)
                        {
                            Buffer.BlockCopy(fileDat, cnt, headBytes, 0, Marshal.SizeOf(spi_h));
                            spi_h = (spi_file_head_t)BytesToStruct(headBytes, Marshal.SizeOf(spi_h), spi_h.GetType());
                            if (spi_h.magic_num != (SPI_FILE_MAGIC_BASE | 0x000c))
                            {
                                MessageBox.Show("UI error!");
                                break;
                            }

                            byte[] dat1 = new byte[Marshal.SizeOf(typeof(ui_head_t))];
                            // Reads header slot 1 of the current UI at cnt + 8 + one header size,
                            // and names the output after its size. For example, "ui.bin" with slot
                            // 1 at 320x240 gives "ui_320x240.bin". UIs without a valid slot 1 are
                            // not written out.
                            Buffer.BlockCopy(fileDat, cnt + 8 + Marshal.SizeOf(typeof(ui_head_t)), dat1, 0, Marshal.SizeOf(typeof(ui_head_t)));
                            ui_head_t first_h = (ui_head_t)BytesToStruct(dat1, Marshal.SizeOf(typeof(ui_head_t)), typeof(ui_head_t));
                            if (first_h.ui_magic == (UI_BMP_MAGIC_BASE | 0x01))
                            {
                                string fileName = pathStr + "\\" + nameStr + "_" + first_h.x_width + "x" + first_h.y_height + extStr;
                                StreamWriter bw;
                                try
                                {
                                    bw = new StreamWriter(fileName);
                                }
                                catch (Exception)
                                {
                                    MessageBox.Show("Unable to generate file：" + fileName);
                                    return;
                                }
                                bw.BaseStream.Write(fileDat, cnt, (int)spi_h.file_size + 8);
                                bw.Close();
                            }
                            // Moves to the next UI even when the current one was not written.
                            cnt = cnt + (int)spi_h.file_size + 8;
                        }
                    }
                    // After splitting, or declining to split, the loaded state is cleared so that
                    // no page or generation works on the combined file. The user then loads one of
                    // the split files.
                    maxValidId = -1;
                    textBoxOriginalUI.Text = "";
                    return;
                }
                origUIMagicNumber = spi_h.magic_num;
                buttonGenerateUI.IsEnabled = true;
                buttonGoToPage.IsEnabled = true;
                buttonLastPage.IsEnabled = true;
                buttonLNextPage.IsEnabled = true;

                // maxValidId becomes the highest valid slot index + 1. For example, valid slots 1,
                // 2 and 5 give 6. Gaps stay in range, and navigation skips them through
                // pageExisted.
                maxValidId = 0;
                ui_head_t ui_h = new ui_head_t();
                for (int i = 0; i < 2000; i++)
                {
                    headBytes = new byte[Marshal.SizeOf(ui_h)];
                    Buffer.BlockCopy(fileDat, 8 + i * Marshal.SizeOf(ui_h), headBytes, 0, Marshal.SizeOf(ui_h));
                    ui_h = (ui_head_t)BytesToStruct(headBytes, Marshal.SizeOf(ui_h), ui_h.GetType());
                    if (ui_h.ui_magic == i + UI_BMP_MAGIC_BASE)
                    {
                        maxValidId = i + 1;
                    }
                }

                // A fresh url_array drops every replacement picked for the previous file.
                url_array = new string[maxValidId];
                // Resetting to -1 makes nextPage show the lowest valid slot.
                currPageIndex = -1;
                nextPage();
            }
            else
                MessageBox.Show("Invalid UI file!");
        }

        //根据UI中提供的图像数据生成图片文件
        public bool GetDataPicture(int w, int h, byte[] data, string fileName)
        {
            // Decodes a run-length stream of 16-bit words into a w x h bitmap, filling pixels row
            // by row, and saves it as BMP. Decoding stops once w*h pixels are set, and any further
            // data is ignored. The return value is false after a format or save error, once the
            // message has been shown.
            System.Drawing.Bitmap bitm = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            System.Drawing.Color cl;
            int index = 0;
            ushort word = 0;
            ushort colour = 0;
            int cnt = 1;

            //循环粘贴颜色索引成图
            for (int i = 0; i < data.Length; i = i + 2)
            {
                // Words are big-endian: high byte first.
                word = (ushort)(data[i + 1] + (data[i] << 8));

                //读取重复次数
                if (cnt == -1)
                {
                    // cnt == -1 means the previous word was a run colour, so this word must have 3
                    // in its top nibble and the count minus 1 in its low 12 bits. For example,
                    // 0xF820 then 0x3009 gives colour 0xF800 repeated 10 times.
                    if ((word & 0xf000) == 0x3000)
                    {
                        cnt = (word & 0xfff) + 1;
                    }
                    else
                    {
                        MessageBox.Show("Format error, unable to generate picture:" + fileName);
                        bitm.Dispose();
                        return false;
                    }
                }
                else if ((word & SPECIAL_BIT) == SPECIAL_BIT)
                {
                    colour = (ushort)(word & SPECIAL_BIT_MASK);
                    cnt = -1;
                }
                else
                {
                    cnt = 1;
                    colour = word;
                }
                // Nothing is drawn while cnt is -1, because the colour waits for its count word.
                if (cnt >= 1)
                {
                    for (int j = 0; j < cnt; j++)
                    {
                        // Each field is widened to 8 bits by shifting left, 3 for red and blue and
                        // 2 for green, so 31 becomes 248 and 63 becomes 252. Colour 0xF800 gives
                        // pure red, 248,0,0.
                        cl = System.Drawing.Color.FromArgb(((colour >> (B_BITS + G_BITS)) & R_MASK) << 3, ((colour >> B_BITS) & G_MASK) << 2, (colour & B_MASK) << 3);

                        bitm.SetPixel(index % w, index / w, cl);
                        index++;
                        if (index >= w * h)
                            break;
                    }
                    if (index >= w * h)
                        break;
                }
            }

            try
            {
                // The bitmap is disposed on every return path, including the format-error path
                // above.
                bitm.Save(fileName, System.Drawing.Imaging.ImageFormat.Bmp);
                bitm.Dispose();
                return true;
            }
            catch (Exception)
            {
                MessageBox.Show("Cann't save file" + fileName);
                bitm.Dispose();
                return false;
            }
        }

        //改变图片分辨率
        public static System.Drawing.Bitmap KiResizeImage(System.Drawing.Bitmap bmp, int newW, int newH)
        {

            try
            {
                // Stretches bmp to newW x newH with bicubic filtering into a new 24-bit bitmap.
                // The caller owns the result, and the source is not disposed. On error a message
                // is shown and null is returned.
                System.Drawing.Bitmap b = new System.Drawing.Bitmap(newW, newH, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b);
                g.InterpolationMode = InterpolationMode.Bicubic;
                g.PixelOffsetMode = PixelOffsetMode.None;
                g.RenderingOrigin = new System.Drawing.Point(0, 0);
                g.DrawImage(bmp, 0, 0, newW, newH);

                g.Dispose();

                return b;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return null;
            }
        }

        //根据图像文件生成图片数据
        //return 文件大小, if error return -1
        private int generatePicDat(int width, int height, string fileName, byte[] dat, bool lowResolution)
        {

            // Converts a picture to the run-length format that GetDataPicture reads, stretched to
            // width x height. It returns the encoded byte count, or -1 on an empty name or any
            // error. dat must hold width*height*2 bytes, and the callers allocate exactly that.
            // The result always fits, because each run of two or more pixels takes two words and
            // each single pixel one.
            System.Drawing.Bitmap bitm;
            ushort[] tmpdat = new ushort[width * height];

            if (fileName.Length > 0)
            {

                try
                {
                    int index = 0;
                    // The stretched copy replaces bitm, so the pixel loop walks exactly width x
                    // height pixels. The loaded picture is disposed at once, releasing its file.
                    using (System.Drawing.Bitmap original = new System.Drawing.Bitmap(fileName))
                        bitm = KiResizeImage(original, width, height);
                    // KiResizeImage returns null after showing its own message.
                    if (bitm == null)
                    {
                        MessageBox.Show("Cannot zoom file:" + fileName);
                        return -1;
                    }
                    ushort tempDat;

                    //处理成RGB565
                    for (int i = 0; i < bitm.Height; i++)
                    {
                        for (int j = 0; j < bitm.Width; j++)
                        {
                            System.Drawing.Color color = bitm.GetPixel(j, i);
                            if (lowResolution)
                            {
                                // The low two bits of each 5-bit field are cleared, so near
                                // colours merge into longer runs and the output is smaller.
                                tempDat = (ushort)((((color.B >> (8 - B_BITS)) & ~3)) + (((color.G >> (8 - B_BITS)) & ~3) << G_BITS) + (((color.R >> (8 - R_BITS)) & ~3) << (R_BITS + G_BITS)));
                            }
                            else
                            {
                                // Blue uses 5 bits at bit 0, green is cut to 5 bits and shifted to
                                // bit 6, leaving bit 5 free for the run marker, and red uses 5
                                // bits at bit 11. For example, white 255,255,255 gives 31 +
                                // (31<<6) + (31<<11) = 0xFFDF, which decodes back to 248,248,248.
                                tempDat = (ushort)(((color.B >> (8 - B_BITS))) + ((color.G >> (8 - B_BITS)) << G_BITS) + ((color.R >> (8 - R_BITS)) << (R_BITS + G_BITS)));
                            }

                            tmpdat[index++] = tempDat;
                        }
                    }
                    bitm.Dispose();

                    // Compresses tmpdat in place. Write index m never passes read index i, because
                    // a run of k pixels (k at least 2) writes 2 words and a single pixel writes 1.
                    // A zero-area size leaves tmpdat empty, so reading tmpdat[0] throws and the
                    // catch returns -1.
                    int m = 0;
                    int beginIndex = 0;
                    int historyCnt = 0;
                    tempDat = tmpdat[0];

                    for (int i = 1; i < index; i++)
                    {
                        //每次检查颜色是否为纯色 或者 结尾
                        if (tmpdat[i] != tempDat || i - beginIndex >= 0xFFF || i >= index - 1)
                        {
                            historyCnt = i - beginIndex;
                            // A run of five pixels of colour C becomes C | SPECIAL_BIT followed by
                            // 0x3004. A single pixel is written as its plain colour.
                            if (historyCnt > 1)
                            {
                                tempDat |= SPECIAL_BIT;
                                tmpdat[m++] = tempDat;

                                tmpdat[m++] = (ushort)((historyCnt - 1) | 0x3000);

                                beginIndex = i;
                                tempDat = tmpdat[i];

                            }
                            else
                            {
                                beginIndex = i;
                                tmpdat[m++] = tempDat;
                                tempDat = tmpdat[i];
                            }
                        }

                    }
                    // Writes the colour still pending after the loop. For example, four equal
                    // pixels end as a three-pixel run (2 words) plus this single word, 3 words in
                    // all.
                    tmpdat[m++] = tempDat;
                    for (int i = 0; i < m; i++)
                    {
                        // Written big-endian to match the decoder.
                        dat[2 * i] = (byte)(tmpdat[i] >> 8);
                        dat[2 * i + 1] = (byte)(tmpdat[i] & 0xff);
                    }
                    return m * 2;
                }
                catch (Exception e1)
                {
                    MessageBox.Show("Cannot open image file:" + fileName + e1.ToString());
                    return -1;
                }


            }
            else
                return -1;

        }

        //生成UI
        private void buttonGenerateUI_Click(object sender, RoutedEventArgs e)
        {

            // maxValidId, url_array and the header table all come from fileDat, so nothing can be
            // generated before a load.
            if (fileDat.Length == 0)
            {
                MessageBox.Show("Please load the UI file first");
                return;
            }

            // Upper limit on the rebuilt file size in bytes, checked after writing.
            uint maxSize = 0x188000;

            string outputPath = System.IO.Path.GetDirectoryName(textBoxOriginalUI.Text);
            string inputFileName = System.IO.Path.GetFileNameWithoutExtension(textBoxOriginalUI.Text);
            string inputFileExt = System.IO.Path.GetExtension(textBoxOriginalUI.Text);
            string outputFileName = outputPath + "\\" + inputFileName + "_modified" + inputFileExt;
            // Output goes to a ".temp" file and replaces "<name>_modified<ext>" only after every
            // step and the size check succeed.
            string tempOutputFileName = outputFileName + ".temp";
            StreamWriter bw;
            try
            {
                bw = new StreamWriter(tempOutputFileName);
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to generate file：" + outputFileName);
                return;
            }


            //读取图片头信息
            ui_head_t ui_h = new ui_head_t();
            byte[] headData = new byte[Marshal.SizeOf(ui_h)];

            ui_head_t[] ui_header = new ui_head_t[maxValidId];
            for (int i = 0; i < maxValidId; i++)
            {
                Buffer.BlockCopy(fileDat, 8 + i * Marshal.SizeOf(ui_h), headData, 0, Marshal.SizeOf(ui_h));
                ui_header[i] = (ui_head_t)BytesToStruct(headData, Marshal.SizeOf(ui_h), ui_h.GetType());
            }

            // The data packets start right after the file header and maxValidId headers. The
            // original header bytes are written first to reserve that space and are overwritten at
            // the end.
            int cnt = 8 + maxValidId * Marshal.SizeOf(ui_h);
            bw.BaseStream.Write(fileDat, 0, cnt);

            //写图片数据
            spi_file_head_t spi_h = new spi_file_head_t();
            byte[] headBytes = new byte[Marshal.SizeOf(spi_h)];

            for (int i = 0; i < maxValidId; i++)
            {
                // Without a replacement, the original packet (header plus file_size bytes) is
                // copied and its new offset recorded. Slots with ui_magic 0 are empty and are
                // skipped.
                if (url_array[i] == null || url_array[i].Length == 0)
                {
                    if (ui_header[i].ui_magic != 0)
                    {
                        //读取图片信息
                        Buffer.BlockCopy(fileDat, ui_header[i].offset, headBytes, 0, Marshal.SizeOf(spi_h));
                        spi_h = (spi_file_head_t)BytesToStruct(headBytes, Marshal.SizeOf(spi_h), spi_h.GetType());

                        //写图像数据包
                        if (spi_h.magic_num == (UI_BMP_MAGIC_BASE | (uint)i))
                        {
                            bw.BaseStream.Write(fileDat, ui_header[i].offset, (int)(spi_h.file_size + Marshal.SizeOf(spi_h)));
                            ui_header[i].offset = cnt;
                            cnt = cnt + (int)(spi_h.file_size + Marshal.SizeOf(spi_h));

                        }
                        else if (spi_h.magic_num != 0)
                            MessageBox.Show("Invalid ID:" + i);
                    }
                }
                else
                {
                    //读取图片并生成数据

                    byte[] dat = new byte[ui_header[i].x_width * ui_header[i].y_height * 2];
                    // The replacement is encoded at the slot's own width and height, so the
                    // header's size fields stay valid.
                    int ret = generatePicDat(ui_header[i].x_width, ui_header[i].y_height, url_array[i], dat, false);
                    if (ret > 0)
                    {
                        spi_h.magic_num = UI_BMP_MAGIC_BASE | (uint)i;
                        spi_h.file_size = (uint)ret;
                        headBytes = StructToBytes(spi_h);

                        //写图像数据包
                        bw.BaseStream.Write(headBytes, 0, headBytes.Length);
                        bw.BaseStream.Write(dat, 0, ret);
                        ui_header[i].offset = cnt;
                        cnt = cnt + headBytes.Length + ret;
                    }
                    else
                    {
                        // generatePicDat has shown the error; no file is written.
                        bw.Close();
                        File.Delete(tempOutputFileName);
                        return;
                    }
                }
            }

            //写文件头信息
            bw.BaseStream.Position = 0;
            spi_h.magic_num = origUIMagicNumber;
            spi_h.file_size = (uint)(cnt - 8);
            headBytes = StructToBytes(spi_h);
            bw.BaseStream.Write(headBytes, 0, headBytes.Length);

            //写图片头信息
            for (int i = 0; i < maxValidId; i++)
            {

                headBytes = StructToBytes(ui_header[i]);
                bw.BaseStream.Write(headBytes, 0, headBytes.Length);
            }

            bw.Close();

            // An oversized result is deleted, so the previous output file, if any, is kept.
            if (cnt > maxSize)
            {
                MessageBox.Show("The generated UI is too large：" + cnt + "B  Maximum allowable size：" + maxSize + "B,Please to use non-gradient colors");
                File.Delete(tempOutputFileName);
                return;
            }

            FileInfo fi = new FileInfo(tempOutputFileName);
            // The old output is deleted first because FileInfo.MoveTo fails when the target
            // exists.
            File.Delete(outputFileName);
            fi.MoveTo(outputFileName);

            MessageBox.Show("Successfully generate a new UI file：" + outputFileName);


        }

        //生成logo
        private void buttonLoadLogo_Click(object sender, RoutedEventArgs e)
        {
            //打开文件
            OpenFileDialog dlg = new OpenFileDialog();
            // Shows the chosen picture and enables logo generation. The file is encoded only when
            // Generate Logo is pressed.
            dlg.Filter = "(*.jpg,*.png,*.jpeg,*.jpg,*.bmp,*.gif)|*.jgp;*.png;*.jpeg;*.jpg;*.bmp;*.gif|All files(*.*)|*.*";
            if (dlg.ShowDialog() == true)
            {
                textBoxLogo.Text = dlg.FileName;
                imageLogo.Source = new BitmapImage(new Uri(dlg.FileName, UriKind.Absolute));
                buttonGenerateLogo.IsEnabled = true;
            }

        }

        private void radioButton2_8_Checked(object sender, RoutedEventArgs e)
        {
            // The null check covers this handler firing while the window is still being built,
            // before the text boxes exist.
            if (textBoxLogoHeight != null && textBoxLogoWidth != null)
            {
                textBoxLogoHeight.IsEnabled = false;
                textBoxLogoWidth.IsEnabled = false;
                textBoxLogoHeight.Text = "" + 240;
                textBoxLogoWidth.Text = "" + 320;
            }
        }

        private void radioButton3_5_Checked(object sender, RoutedEventArgs e)
        {
            // Each preset fills in a fixed width and height and locks both boxes against editing.
            textBoxLogoHeight.IsEnabled = false;
            textBoxLogoWidth.IsEnabled = false;
            textBoxLogoHeight.Text = "" + 320;
            textBoxLogoWidth.Text = "" + 480;
        }

        private void radioButton4_3_Checked(object sender, RoutedEventArgs e)
        {
            textBoxLogoHeight.IsEnabled = false;
            textBoxLogoWidth.IsEnabled = false;
            textBoxLogoHeight.Text = "" + 272;
            textBoxLogoWidth.Text = "" + 480;
        }

        private void radioButton5_0_Checked(object sender, RoutedEventArgs e)
        {
            textBoxLogoHeight.IsEnabled = false;
            textBoxLogoWidth.IsEnabled = false;
            textBoxLogoHeight.Text = "" + 272;
            textBoxLogoWidth.Text = "" + 480;
        }

        private void radioButtonOtther_Checked(object sender, RoutedEventArgs e)
        {
            // Unlocks the size boxes and keeps whatever values they hold.
            textBoxLogoHeight.IsEnabled = true;
            textBoxLogoWidth.IsEnabled = true;
        }

        //根据所选图片生成logo
        private void buttonGenerateLogo_Click(object sender, RoutedEventArgs e)
        {
            int logoW = 0;
            int logoH = 0;

            try
            {
                logoW = Convert.ToInt32(textBoxLogoWidth.Text);
                logoH = Convert.ToInt32(textBoxLogoHeight.Text);
            }
            catch (Exception)
            {
                MessageBox.Show("Please enter the correct resolution");
                return;
            }
            // The product check rejects a zero size and a mixed-sign pair. With both values
            // negative the product is positive and passes this check.
            if (logoW * logoH <= 0)
            {
                MessageBox.Show("Please enter the correct resolution");
                return;
            }
            if (textBoxLogo.Text.Length <= 0)
            {
                MessageBox.Show("Please enter the correct resolution");
                return;
            }
            byte[] picdat = new byte[logoW * logoH * 2];
            spi_file_head_t spi_h;
            // A logo file is this header, using variant 0x0b, followed by the encoded pixels.
            spi_h.magic_num = SPI_FILE_MAGIC_BASE | 0x0b;

            //生成图片的图像数据
            int imgSize = generatePicDat(logoW, logoH, textBoxLogo.Text, picdat, false);

            if (imgSize > 0)
            {
                spi_h.file_size = (uint)imgSize;
                string outputPath = System.IO.Path.GetDirectoryName(textBoxLogo.Text);
                string inputFileName = System.IO.Path.GetFileNameWithoutExtension(textBoxLogo.Text);
                // Written beside the source picture. For example, "cat.png" at 320x240 gives
                // "cat_320x240.logo".
                string outputFileName = outputPath + "\\" + inputFileName + "_" + logoW + "x" + logoH + ".logo";

                StreamWriter bw;
                try
                {
                    bw = new StreamWriter(outputFileName);
                }
                catch (Exception)
                {
                    MessageBox.Show("Unable to generate file：" + outputFileName);
                    return;
                }

                //写文件头信息
                byte[] dat = StructToBytes(spi_h);
                bw.BaseStream.Write(dat, 0, dat.Length);

                bw.BaseStream.Write(picdat, 0, imgSize);
                bw.Close();
                MessageBox.Show("Logo generated successfully" + outputFileName);
            }

        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        //生成动画
        private void buttonGenerateAnimation_Click(object sender, RoutedEventArgs e)
        {
            // The allowed animation size is maxSize - imgMemOffset bytes, checked after writing.
            UInt32 imgMemOffset = 0x2c000;
            UInt32 maxSize = 0x78000;

            //--------- 生成图片列表 -----------------
            string[] pics = textBoxAnimation.Text.Split(';');
            // sort images by number in filename ascending;
            try
            {
                // A file name with no digits makes Match return an empty value, so Parse throws
                // and the message below is shown.
                pics = pics.OrderBy(s => Int32.Parse(Regex.Match(System.IO.Path.GetFileName(s), @"\d+").Value)).ToArray();
            }
            catch (Exception)
            {
                MessageBox.Show("Please number the pictures in their file names");
                return;
            }

            // Paths were ordered by the number in the first digit run of each file name, so frame2
            // sorts before frame10 as a number, not as text.
            if (pics.Length == 0)
            {
                MessageBox.Show("Please select all pictures to generate animation");
                return;
            }

            // Relative names, so the animation is written in the process's current directory.
            string fileName = "animation_logo_UI.bin";
            string tmpFileName = "animation_logo_UI.bin.temp";
            StreamWriter bw;
            try
            {
                bw = new StreamWriter(tmpFileName);
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to generate file：" + fileName);
                return;
            }

            //读取图片头信息
            ui_head_t ui_h = new ui_head_t();

            int picNums = pics.Length;

            //写图片数据

            int cnt = 8 + (picNums + 1) * Marshal.SizeOf(ui_h);

            ui_head_t[] ui_header = new ui_head_t[picNums + 1];
            // Zero bytes reserve room for the file header and header table, which are written
            // after all frames.
            byte[] placeholder = new byte[cnt];
            bw.BaseStream.Write(placeholder, 0, cnt);

            spi_file_head_t spi_h = new spi_file_head_t();
            byte[] headBytes = new byte[Marshal.SizeOf(spi_h)];

            int ww = 0;
            int hh = 0;
            UInt32 frameRate = 0;
            try
            {
                // Every frame uses the width and height from the logo size boxes.
                ww = Convert.ToInt32(textBoxLogoWidth.Text);
                hh = Convert.ToInt32(textBoxLogoHeight.Text);
                frameRate = Convert.ToUInt32(textBoxAnimationRate.Text);
            }
            catch (Exception)
            {
                bw.Close();
                File.Delete(tmpFileName);
                MessageBox.Show("Please enter the correct resolution and frame rate");
                return;
            }

            for (int i = 0; i < picNums; i++)
            {

                int k = i + 1;

                ui_header[k].ui_magic = UI_BMP_MAGIC_BASE | (uint)k;
                ui_header[k].x_width = (ushort)ww;
                ui_header[k].y_height = (ushort)hh;

                byte[] dat = new byte[ui_header[k].x_width * ui_header[k].y_height * 2];
                // The checkbox selects the reduced-colour encoding to save space across frames.
                int ret = generatePicDat(ui_header[k].x_width, ui_header[k].y_height, pics[i], dat, (bool)checkBoxAnimation.IsChecked);
                if (ret > 0)
                {
                    spi_h.magic_num = UI_BMP_MAGIC_BASE | (uint)k;
                    spi_h.file_size = (uint)ret;
                    headBytes = StructToBytes(spi_h);

                    //写图像数据包
                    bw.BaseStream.Write(headBytes, 0, headBytes.Length);
                    bw.BaseStream.Write(dat, 0, ret);
                    ui_header[k].offset = cnt;

                    // reserved gets 1000 divided by the entered rate, with integer division. For
                    // example, 10 gives 100 and 3 gives 333. A rate of 0 falls back to 200.
                    ui_header[k].reserved = frameRate > 0 ? 1000 / frameRate : 200;
                    cnt = cnt + headBytes.Length + ret;
                }
                else
                {
                    // generatePicDat has shown the error; no file is written.
                    bw.Close();
                    File.Delete(tmpFileName);
                    return;
                }

            }

            //写文件头信息
            bw.BaseStream.Position = 0;
            // Variant 0x0a marks an animation file. Its size again counts everything after the
            // first 8 bytes.
            spi_h.magic_num = SPI_FILE_MAGIC_BASE | 0x0a;
            spi_h.file_size = (uint)(cnt - 8);
            headBytes = StructToBytes(spi_h);
            bw.BaseStream.Write(headBytes, 0, headBytes.Length);

            //写图片头信息
            for (int i = 0; i < picNums + 1; i++)
            {

                headBytes = StructToBytes(ui_header[i]);
                bw.BaseStream.Write(headBytes, 0, headBytes.Length);
            }

            bw.Close();


            if (cnt > maxSize - imgMemOffset)
            {
                MessageBox.Show("The generated animation is too large：" + cnt + "B  Maximum allowable size：" + (maxSize - imgMemOffset) + "B,Please reduce the number of pictures and try to use non-gradient colors");
                File.Delete(tmpFileName);
                return;
            }

            FileInfo fi = new FileInfo(tmpFileName);
            File.Delete(fileName);
            fi.MoveTo(fileName);

            MessageBox.Show("Successfully generate a new Logo file：" + fileName);

        }

        private void buttonLoadAnimation_Click(object sender, RoutedEventArgs e)
        {
            //打开文件
            OpenFileDialog dlg = new OpenFileDialog();
            // Several files may be chosen; their paths are joined with ';', the separator
            // buttonGenerateAnimation_Click splits on.
            dlg.Multiselect = true;
            dlg.Filter = "(*.jpg,*.png,*.jpeg,*.jpg,*.bmp,*.gif)|*.jgp;*.png;*.jpeg;*.jpg;*.bmp;*.gif|All files(*.*)|*.*";
            if (dlg.ShowDialog() == true)
            {
                textBoxAnimation.Text = String.Join(";", dlg.FileNames);
                try
                {
                    // Previews the file in dlg.FileName. Preview errors are ignored, so generation
                    // is still enabled.
                    imageLogo.Source = new BitmapImage(new Uri(dlg.FileName, UriKind.Absolute));
                }
                catch
                {
                }

                buttonGenerateAnimation.IsEnabled = true;
            }
        }

        private void buttonLastPage_Click(object sender, RoutedEventArgs e)
        {
            // Searches downward from the slot before the current one and stops at slot 1. The
            // first slot that exists is shown through the Go To Page path.
            for (int i = currPageIndex - 1; i > 0; i--)
            {
                if (pageExisted(i))
                {
                    textGotoPage.Text = i.ToString();
                    buttonGoToPage_Click(sender, e);
                    break;
                }
            }

        }

        private void gotoPage()
        {
            // Text that does not parse leaves index at -1, and nothing happens.
            int index = -1;
            try
            {
                index = int.Parse(textGotoPage.Text);
            }
            catch
            {

            }
            if (index >= 0)
            {
                loadPage(index);
                // currPageIndex is updated even when loadPage ignored an out-of-range index. In
                // that case the check below fails and the new-page preview is cleared.
                currPageIndex = index;
                // Shows the replacement picture recorded for this slot, if any, from its original
                // file without scaling.
                if (currPageIndex < maxValidId && url_array[currPageIndex] != null && url_array[currPageIndex].Length > 0)
                {
                    try
                    {
                        imageNewPage.Source = new BitmapImage(new Uri(url_array[currPageIndex], UriKind.Absolute));
                    }
                    catch
                    {
                        MessageBox.Show("The file is occupied or the picture cannot be loaded:" + url_array[currPageIndex]);
                    }
                    textBoxPageURL.Text = url_array[currPageIndex];
                }
                else
                {
                    imageNewPage.Source = null;
                    textBoxPageURL.Text = "";
                }
            }

        }

        private void buttonGoToPage_Click(object sender, RoutedEventArgs e)
        {
            gotoPage();
        }

        private void nextPage()
        {
            // Searches upward for the next slot that exists, below maxValidId. On the last page
            // nothing changes.
            for (int i = currPageIndex + 1; i < maxValidId; i++)
            {
                if (pageExisted(i))
                {
                    textGotoPage.Text = i.ToString();
                    gotoPage();
                    break;
                }
            }
        }

        private void buttonLNextPage_Click(object sender, RoutedEventArgs e)
        {
            nextPage();
        }


        public static System.Windows.Media.ImageSource ChangeBitmapToImageSource(System.Drawing.Bitmap bitmap)
        {

            // GetHbitmap creates a GDI handle outside the garbage collector. The handle is deleted
            // right after conversion, and a failed delete throws.
            IntPtr ptr = bitmap.GetHbitmap();
            System.Windows.Media.ImageSource wpfBitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

            if (!DeleteObject(ptr)) //手动删除hBitmap内存
            {
                throw new Win32Exception();
            }

            return wpfBitmap;
        }

        private void buttonLoadPage_Click(object sender, RoutedEventArgs e)
        {
            //打开文件
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "(*.jpg,*.png,*.jpeg,*.jpg,*.bmp,*.gif)|*.jgp;*.png;*.jpeg;*.jpg;*.bmp;*.gif|All files(*.*)|*.*";
            if (dlg.ShowDialog() == true)
            {
                textBoxPageURL.Text = dlg.FileName;

                // A replacement is recorded only when the current slot exists in the loaded file.
                // The path box is updated in every case.
                if (currPageIndex < maxValidId && maxValidId > 0)
                {
                    ui_head_t ui_h = new ui_head_t();
                    byte[] headData = new byte[Marshal.SizeOf(ui_h)];

                    Buffer.BlockCopy(fileDat, 8 + currPageIndex * Marshal.SizeOf(ui_h), headData, 0, Marshal.SizeOf(ui_h));
                    ui_h = (ui_head_t)BytesToStruct(headData, Marshal.SizeOf(ui_h), ui_h.GetType());
                    if (ui_h.ui_magic == currPageIndex + UI_BMP_MAGIC_BASE)
                    {
                        // This path is what buttonGenerateUI_Click encodes for the slot, at the
                        // slot's own size.
                        url_array[currPageIndex] = textBoxPageURL.Text;
                        try
                        {
                            // The preview is scaled to the slot's size, as generation will do.
                            // Both bitmaps are disposed after conversion, since the returned
                            // source was built from a GDI handle that is already deleted.
                            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(dlg.FileName))
                            using (System.Drawing.Bitmap resized = KiResizeImage(bmp, ui_h.x_width, ui_h.y_height))
                                imageNewPage.Source = ChangeBitmapToImageSource(resized);
                            Thickness ms = new Thickness();
                            ms.Left = ui_h.x_pos + 19;
                            // Same x offset as the old-page preview, but placed in the lower
                            // new-page area.
                            ms.Top = ui_h.y_pos + 378;
                            ms.Right = 0;
                            ms.Bottom = 0;
                            imageNewPage.Margin = ms;
                        }
                        catch
                        {
                            MessageBox.Show("The file is occupied or the picture cannot be loaded:" + dlg.FileName);
                        }
                    }

                }
            }

        }

        private void CheckBoxGenerateImage_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void ButtonClearPage_Click(object sender, RoutedEventArgs e)
        {
            // With no replacement recorded, generation copies the original packet for this slot.
            if (currPageIndex < maxValidId)
            {
                url_array[currPageIndex] = null;
            }
            imageNewPage.Source = null;
        }

        private void buttonLoadDirectory_Click(object sender, RoutedEventArgs e)
        {
            //打开文件
            OpenFileDialog dlg = new OpenFileDialog();
            // Runs the same steps as buttonLoadPage_Click on the chosen file.
            dlg.Filter = "(*.jpg,*.png,*.jpeg,*.jpg,*.bmp,*.gif)|*.jgp;*.png;*.jpeg;*.jpg;*.bmp;*.gif|All files(*.*)|*.*";
            if (dlg.ShowDialog() == true)
            {
                textBoxPageURL.Text = dlg.FileName;

                if (currPageIndex < maxValidId && maxValidId > 0)
                {
                    ui_head_t ui_h = new ui_head_t();
                    byte[] headData = new byte[Marshal.SizeOf(ui_h)];

                    Buffer.BlockCopy(fileDat, 8 + currPageIndex * Marshal.SizeOf(ui_h), headData, 0, Marshal.SizeOf(ui_h));
                    ui_h = (ui_head_t)BytesToStruct(headData, Marshal.SizeOf(ui_h), ui_h.GetType());
                    if (ui_h.ui_magic == currPageIndex + UI_BMP_MAGIC_BASE)
                    {
                        // Recorded exactly as in buttonLoadPage_Click and used in the same way
                        // when generating.
                        url_array[currPageIndex] = textBoxPageURL.Text;
                        try
                        {
                            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(dlg.FileName))
                            using (System.Drawing.Bitmap resized = KiResizeImage(bmp, ui_h.x_width, ui_h.y_height))
                                imageNewPage.Source = ChangeBitmapToImageSource(resized);
                            Thickness ms = new Thickness();
                            ms.Left = ui_h.x_pos + 19;
                            ms.Top = ui_h.y_pos + 378;
                            ms.Right = 0;
                            ms.Bottom = 0;
                            imageNewPage.Margin = ms;
                        }
                        catch
                        {
                            MessageBox.Show("The file is occupied or the picture cannot be loaded:" + dlg.FileName);
                        }
                    }

                }
            }

        }
    }
}
