/*
 * Extracts the images embedded in a skin. The user picks a .ski file, and a gifs folder is made
 * beside it. Each line of the skin text that starts with "5" names an image, an offset, a length
 * and a data file suffix. MenuItem1_Click sets the path fields and the current directory, then
 * Razbor reads the skin twice: once to count lines for the progress bar, and once to hand each
 * image line to RetLn for parsing and to GifWr for copying the bytes. GifWr reads from a .dat file
 * named after the skin and writes a .gif or .jpg chosen by the data's header, using paths relative
 * to the current directory that IsInsideFolder checks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.IO;

namespace Skin2Gif
{
	public class Form1 : System.Windows.Forms.Form
	{
		
		
		[AccessedThroughProperty("ProgressBar")]
		private System.Windows.Forms.ProgressBar _ProgressBar;
		
		[AccessedThroughProperty("StatusBar")]
		private System.Windows.Forms.StatusBar _StatusBar;
		
		[AccessedThroughProperty("MainMenu1")]
		private System.Windows.Forms.MainMenu _MainMenu1;
		
		[AccessedThroughProperty("TextBox1")]
		private System.Windows.Forms.TextBox _TextBox1;
		
		[AccessedThroughProperty("MenuItem2")]
		private System.Windows.Forms.MenuItem _MenuItem2;
		
		[AccessedThroughProperty("MenuItem1")]
		private System.Windows.Forms.MenuItem _MenuItem1;
		
		//****Declarations ****
		public string skiFileName;
		
		/// <summary>
		/// Skin file name without its folder and its four character extension, also the stem of the
		/// .dat data file names.
		/// </summary>
		public string skiFile;
		
		/// <summary>
		/// Folder of the chosen skin, ending with a separator, or empty when the path has no
		/// separator.
		/// </summary>
		public string skiDirName;
		
		/// <summary>
		/// Message text last put into TextBox1.
		/// </summary>
		public string sln;
        
		public Process p;
		
		private System.ComponentModel.IContainer components;
		


		/// <summary>
		/// Runs the form on a single-threaded apartment, which the file dialog opened in
		/// MenuItem1_Click requires.
		/// </summary>
		[STAThread()]
		public static void Main()
		{
            Application.Run(new Form1());
		}
		
		
		public Form1()
		{
			this.Load += new System.EventHandler(Form1_Load);
			p = new System.Diagnostics.Process();
			//This call is required by the Win Form Designer.
			InitializeComponent();
			
			//Add any initialization after the InitializeComponent() call
			
		}
		
		//Form overrides dispose to clean up the component list.
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (! ( components == null))
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		
		internal virtual System.Windows.Forms.MainMenu MainMenu1
		{
			get
			{
				return _MainMenu1;
			}
			[MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			set
			{
				_MainMenu1 = value;
			}
		}
		
		/// <summary>
		/// Each setter that has a handler detaches it from the old control before attaching it to
		/// the new one, so replacing a control keeps exactly one subscription.
		/// </summary>
		internal virtual System.Windows.Forms.MenuItem MenuItem1
		{
			get
			{
				return _MenuItem1;
			}
			[MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			set
			{
				if ( ! ( _MenuItem1 == null))
				{
					_MenuItem1.Click -= new System.EventHandler(MenuItem1_Click);
				}
				_MenuItem1 = value;
				if ( ! ( _MenuItem1 == null))
				{
					_MenuItem1.Click += new System.EventHandler(MenuItem1_Click);
				}
			}
		}
		
		internal virtual System.Windows.Forms.MenuItem MenuItem2
		{
			get
			{
				return _MenuItem2;
			}
			[MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			set
			{
				if ( ! ( _MenuItem2 == null))
				{
					_MenuItem2.Click -= new System.EventHandler(MenuItem2_Click);
				}
				_MenuItem2 = value;
				if ( ! ( _MenuItem2 == null))
				{
					_MenuItem2.Click += new System.EventHandler(MenuItem2_Click);
				}
			}
		}
		
		internal virtual System.Windows.Forms.TextBox TextBox1
		{
			get
			{
				return _TextBox1;
			}
			[MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			set
			{
				if ( ! ( _TextBox1 == null))
				{
                    _TextBox1.TextChanged -= new System.EventHandler(TextBox1_TextChanged);
				}
				_TextBox1 = value;
				if ( ! ( _TextBox1 == null))
				{
					_TextBox1.TextChanged += new System.EventHandler(TextBox1_TextChanged);
				}
			}
		}
		
		internal virtual System.Windows.Forms.StatusBar StatusBar
		{
			get
			{
				return _StatusBar;
			}
			[MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			set
			{
				_StatusBar = value;
			}
		}
		
		internal virtual System.Windows.Forms.ProgressBar ProgressBar
		{
			get
			{
				return _ProgressBar;
			}
			[MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			set
			{
				if ( ! ( _ProgressBar == null))
				{
					_ProgressBar.Click -= new System.EventHandler(ProgressBar_Click);
				}
				_ProgressBar = value;
				if ( ! ( _ProgressBar == null))
				{
					_ProgressBar.Click += new System.EventHandler(ProgressBar_Click);
				}
			}
		}
		
		//NOTE: The following procedure is required by the Win Form Designer
		//It can be modified using the Win Form Designer.  
		//Do not modify it using the code editor.
		[System.Diagnostics.DebuggerStepThrough()]private void InitializeComponent()
		{
			this.MainMenu1 = new System.Windows.Forms.MainMenu();
			this.MenuItem1 = new System.Windows.Forms.MenuItem();
			this.MenuItem2 = new System.Windows.Forms.MenuItem();
			this.TextBox1 = new System.Windows.Forms.TextBox();
			this.StatusBar = new System.Windows.Forms.StatusBar();
			this.ProgressBar = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			//
			//MainMenu1
			//
			this.MainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {this.MenuItem1, this.MenuItem2});
			this.MenuItem1.Index = 0;
			this.MenuItem1.Text = "О&ткрыть скин";
			this.MenuItem2.Index = 1;
			this.MenuItem2.Text = "О &программе";
			//
			//TextBox1
			//
			this.TextBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.TextBox1.Location = new System.Drawing.Point(64, 0);
			this.TextBox1.Multiline = true;
			this.TextBox1.Name = "TextBox1";
			this.TextBox1.ReadOnly = true;
			this.TextBox1.Size = new System.Drawing.Size(272, 88);
			this.TextBox1.TabIndex = 0;
			this.TextBox1.Text = "";
			this.TextBox1.Visible = false;
			//
			//StatusBar
			//
			this.StatusBar.Font = new System.Drawing.Font("Tahoma", 9.0f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.StatusBar.Location = new System.Drawing.Point(0, 119);
			this.StatusBar.Name = "StatusBar";
			this.StatusBar.Size = new System.Drawing.Size(354, 22);
			this.StatusBar.SizingGrip = false;
			this.StatusBar.TabIndex = 1;
			//
			//ProgressBar
			//
			this.ProgressBar.Location = new System.Drawing.Point(8, 96);
			this.ProgressBar.Maximum = 30;
			this.ProgressBar.Minimum = 1;
			this.ProgressBar.Name = "ProgressBar";
			this.ProgressBar.Size = new System.Drawing.Size(336, 16);
			this.ProgressBar.Step = 1;
			this.ProgressBar.TabIndex = 2;
			this.ProgressBar.Value = 1;
			this.ProgressBar.Visible = false;
			//
			//Form1
			//
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(354, 141);
			this.Controls.Add(this.ProgressBar);
			this.Controls.Add(this.StatusBar);
			this.Controls.Add(this.TextBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Menu = this.MainMenu1;
			this.Name = "Form1";
			this.Text = "Skin to gif";
			this.ResumeLayout(false);
		}
		
		/// <summary>
		/// Resets the message, progress bar and status first. On OK it sets the skin path fields,
		/// makes the skin folder current and creates gifs there before extracting. A cancelled
		/// dialog leaves the form cleared.
		/// </summary>
		private void MenuItem1_Click(object sender, System.EventArgs e)
		{
            OpenFileDialog OpenFileDialog1 = new OpenFileDialog();
            string strDir;
            //OpenFileDialog stuff
            OpenFileDialog1.InitialDirectory = FileSystem.CurDir();
            OpenFileDialog1.Filter = "Файл скина (*.ski)|*.ski";
            OpenFileDialog1.FilterIndex = 1;
            // RestoreDirectory puts the working folder back when the dialog closes, so the ChDir
            // below is what sets it for the extraction.
            OpenFileDialog1.RestoreDirectory = true;
            sln = "";
            TextBox1.Text = sln;
            if (TextBox1.Visible)
            {
                TextBox1.Visible = false;
            }		
            ProgressBar.Visible = false;
            StatusBar.Text = "";
            if (OpenFileDialog1.ShowDialog() == DialogResult.OK)
            {
                skiFileName = OpenFileDialog1.FileName;
                DirName(skiFileName);
                // skiDirName ends with a directory separator, so this gives the gifs folder next
                // to the skin.
                strDir = skiDirName + "gifs";
                // GifWr and IsInsideFolder use relative paths, which resolve against this folder,
                // so the .dat files are read from beside the skin and the images are written there
                // too.
                FileSystem.ChDir(skiDirName);
                sln = "";
                TextBox1.Text = sln;
                if (TextBox1.Visible)
                {
                    TextBox1.Visible = false;
                }
                StatusBar.Text = "-> Выбран скин " + skiFile + " Обработка...";
                //Create gifs directory//
                try
                {
                    // MkDir fails on an existing folder, and any failure here returns before
                    // extraction, so images are only written into a freshly made gifs folder.
                    FileSystem.MkDir(strDir);
                }
                catch (System.Exception)
                {
                    sln = "Удалите сущестующий каталог gifs, и повторите.";
                    TextBox1.Text = sln;
                    if (!TextBox1.Visible)
                    {
                        TextBox1.Visible = true;
                    }
                    return;
                }
                Razbor();
            } //if OpenFileDialog1.ShowDIalog
        }
		
		/// <summary>
		/// Toggles the about text: a visible box is hidden, otherwise the text is loaded and then
		/// shown, in that order because setting Text hides the box.
		/// </summary>
		private void MenuItem2_Click(object sender, System.EventArgs e)
		{
            this.sln = "Распаковывает все .gif и .jpg файлы\r\nскина в каталог gifs с именами скина\r\n-----------------------------------------------\r\nMade by Evdera  http://www.elbemex.example";
            if (TextBox1.Visible)
            {
                TextBox1.Visible = false;
            }
            else
            {
                TextBox1.Text = sln;
                TextBox1.Visible = true;
            }
		}
		
		private void Form1_Load(object sender, System.EventArgs e)
		{
		}
		
		/// <summary>
		/// Splits a full path at the last directory separator into the folder (kept with its
		/// trailing separator) and the skin name. It assumes a four character extension such as
		/// ".ski": "C:\s\abc.ski" gives "C:\s\" and "abc".
		/// </summary>
		private void DirName(string oStr) 
        {
            // Scans every character and keeps the 1-based position of the last separator, which
            // equals the folder length including the separator. Only Path.DirectorySeparatorChar
            // counts, so a '/' is treated as part of the name.
            int l = oStr.Length;
            int iPos = 0;
            for (int i = 1; i <= l; i++)
            {
                if (String.CompareOrdinal(oStr.Substring(i - 1, 1), Path.DirectorySeparatorChar.ToString()) == 0)
                {
                    iPos = i;
                }
            }
            skiDirName = oStr.Substring(0, iPos);	// Каталог скина
            // A file name shorter than the four dropped characters gives a negative length and
            // throws.
            skiFile = oStr.Substring(iPos, (l - iPos) - 4); // Имя скина
        }
        
        private void Razbor()
        {
            int fln;
            // Both passes stop at the first empty line or at end of file, so lines after a blank
            // line are neither counted nor extracted.
            StreamReader SrcF2 = new StreamReader(skiFileName);
            int i;
            // Поиск gif'ов ("5 МММ1    ...") идет по строчкам.
            string strG, sdn;
            int ofs;
            int j = 0;
            int nLn = 0;
            int stepLn;
            string lnStr;
            
            lnStr = SrcF2.ReadLine();

            // Эта цепочка нужна только для того, чтобы определить количество строчек в файле
            // для progressbar'а.
            while (!String.IsNullOrEmpty(lnStr))
            {
                lnStr = SrcF2.ReadLine();
                j = j + 1;
            }
            // The reader cannot rewind, so it is closed and reopened to start the second pass at
            // the first line.
            SrcF2.Close(); 
            SrcF2 = new StreamReader(skiFileName);                       
            i = 0;
            ProgressBar.Visible = true; // Пусть будет отображаться прогрессбар
            ProgressBar.Value = ProgressBar.Minimum;
            lnStr = SrcF2.ReadLine();
            // Делаем не так много делений в progressbar'е
            stepLn = (int) Math.Round(j / 31d);
            // The finally closes the second reader even when RetLn or GifWr throws, for example on
            // a non-numeric offset.
            try
            {
                while (!String.IsNullOrEmpty(lnStr))
                {
                    // Переменные в начале цикла очищаем
                    strG = "";
                    sdn = "";
                    ofs = 0;
                    fln = 0;
                    nLn = nLn + 1;
                    // lnStr is non-empty inside the loop, so taking its first character is always
                    // in range.
                    if (String.CompareOrdinal(lnStr.Substring(0, 1), "5") == 0) // Если она начинается с "5"
                    {
                        i = i + 1;
                        // RetLn appends to strG and sdn, which is why they are cleared at the top
                        // of each pass.
                        RetLn(lnStr, ref strG, ref ofs, ref fln, ref sdn);
                        // Создание gif'а
                        GifWr(strG, ofs, fln, sdn);
                    }
                    // nLn is reset to 0 and the next line makes it 1, so a step happens every
                    // stepLn + 1 lines. With 310 counted lines, stepLn is 10 and the bar steps
                    // every 11 lines, about 28 times on its 1 to 30 range. With fewer than 16
                    // lines, stepLn rounds to 0 and the bar steps on every line until it is full.
                    if ((nLn > stepLn) & (i < j))
                    {
                        nLn = 0;
                        ProgressBar.PerformStep();
                    }
                    lnStr = SrcF2.ReadLine();
                }
            }
            finally
            {
                SrcF2.Close();
            }
            // i counts image entries found, including ones skipped in GifWr.
            StatusBar.Text = "==> " + Conversion.Str(i) + " файлов извлечено.";
        }
        
        /// <summary>
        /// Splits one image line into fields character by character, where each space opens the
        /// next field. Field 1 is the image name, 2 the offset, 3 the length and 4 the data file
        /// suffix. Characters before the first space (the leading "5") fall in field 0 and are
        /// dropped, and anything after a fifth space is ignored. "5 logo 100 20 1" gives strG
        /// "logo", ofs 101, fln 20 and sdn "1". Two spaces in a row skip a field.
        /// </summary>
        private void RetLn(string strL, ref string strG, ref int ofs, ref int fln, ref string sdn)
        {
            int l, i;
            int nBlk = 0;
            string blkStr = null;
            for (i = 1, l = strL.Length; i <= l; i++)
            {
                if (String.CompareOrdinal(strL.Substring(i - 1, 1), " ") == 0)
                {
                    blkStr = ""; 
                    // A space at position 1 or 2 restarts at field 1, so the name begins right
                    // after the record type.
                    if (i < 3) 
                        nBlk = 1; 
                    else nBlk = nBlk + 1; // Определение номера блока
                }                                                                
                if (nBlk == 1) 
                    strG = Strings.Trim(strG + strL.Substring(i - 1, 1)); // Это будет имя gif'а
                else 
                    if (nBlk == 2)
                    {
                        blkStr = Strings.Trim(blkStr + strL.Substring(i - 1, 1));
                        // The number is reparsed after every character, so the last digit leaves
                        // the full value. Adding 1 suits Seek, whose Binary mode positions start
                        // at 1, so an offset of 0 reads from the first byte.
                        if (blkStr.Length > 0) 
                            ofs = Conversions.ToInteger(blkStr) + 1; // Начало блока данных
                    }
                    else
                        if (nBlk == 3)
                        {
                            // As with the offset, a non-numeric length makes Conversions.ToInteger
                            // throw, and the exception leaves through Razbor.
                            blkStr = Strings.Trim(blkStr + strL.Substring(i - 1, 1));
                            if (blkStr.Length != 0) 
                                fln = Conversions.ToInteger(blkStr); // Длина блока данных
                        }
                        else
                            if (nBlk == 4) 
                                sdn = Strings.Trim(sdn + strL.Substring(i - 1, 1));// Суффикс скина                
            }
        }
        
        // Собственно формирование gif'а
        private void GifWr(string strG, int ofs, int fln, string sdn)
        {
            // Copies fln bytes starting at position ofs of the data file into gifs, named after
            // the image and typed by its first four bytes.
            string ChrFl, DtaFl, str;
            int fNum;
            
            // Создаем строку нужной длины и читаем в нее данные
            ChrFl = new string(new char[fln]);
            
            // Suffix "0" means the data file has no suffix: for skin abc, sdn "0" reads abc.dat
            // and sdn "2" reads abc2.dat.
            if (String.CompareOrdinal(sdn, "0") == 0) 
                sdn = "";

            DtaFl = skiFile + sdn + ".dat"; //Имя исходного файла
            // The data file name comes from the skin text, so entries whose name leads outside the
            // current folder (the skin folder after ChDir) are skipped silently, as are entries
            // whose data file is missing (Binary mode would create it empty).
            if (!IsInsideFolder(".", DtaFl) || !File.Exists(DtaFl))
                return;
                       
            // Чтение исходного файла в переменную ChrFl
            fNum = FileSystem.FreeFile();
            FileSystem.FileOpen(fNum, DtaFl, OpenMode.Binary, OpenAccess.Read, OpenShare.Default, fln);
            FileSystem.Seek(fNum, ofs);
            // FileGet fills a string as long as the one passed in, so the buffer of fln null
            // characters made above sets how many bytes are read.
            FileSystem.FileGet(fNum, ref ChrFl, -1, false);
            FileSystem.FileClose(fNum);
            

            // Определяем, что же читали, gif или jpeg
            if (String.CompareOrdinal(Strings.Left(ChrFl, 4), "GIF8") == 0) // GIF87a и GIF89a
            {
                // Data not starting with the GIF8 signature is saved as .jpg.
                str = "gifs/" + strG + ".gif"; // Имя результирующего gif файла
            }
            else
            {
                str = "gifs/" + strG + ".jpg";
            }
            // strG also comes from the skin text, so a name that resolves outside gifs is skipped.
            if (!IsInsideFolder("gifs", str))
                return;

            // Записываем полученный файл.
            fNum = FileSystem.FreeFile();
            FileSystem.FileOpen(fNum, str, OpenMode.Binary, OpenAccess.Write, OpenShare.Default, fln);
            FileSystem.FilePut(fNum, ChrFl, -1, false);
            FileSystem.FileClose(fNum);
            StatusBar.Text = "-> Создан " + str;
        }

        // Проверка, что путь остается внутри заданного каталога
        private static bool IsInsideFolder(string folder, string path)
        {
            // Both paths are resolved against the current directory. The added trailing separator
            // keeps a sibling such as "gifs2" from matching "gifs". In C:\s, "gifs/../x.gif"
            // resolves to C:\s\x.gif and fails the prefix test.
            string baseDir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            // The comparison ignores case, so GIFS\a.gif still counts as inside gifs.
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }
        
        private void TextBox1_TextChanged(object sender, System.EventArgs e)
		{
			// Any change of text hides the box, including clearing it, so callers that show a
			// message set Text first and Visible after.
			TextBox1.Visible = false;
		}
		
		private void ListBox1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			
		}
		
		private void ProgressBar_Click(object sender, System.EventArgs e)
		{
			
		}
	}
}
