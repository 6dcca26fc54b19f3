using System;
using System.Linq;
using System.Windows.Forms;
using GaltaTra.Utils;
using System.IO;
using System.Reflection;
using System.Threading;

namespace SelneBex.Velocity.Setup.Custom
{
    /// <summary>
    /// Lets the user pick the charting program's folder by hand and copy plug-in and format files
    /// into it. Copy carries DialogResult.OK and the other button DialogResult.Cancel, so either
    /// click closes the form once its handler returns.
    /// </summary>
    public class AbPathSelectDlg : Form
    {
        #region --- Exported constants ---
        /// <summary>
        /// The values match the Machine field of a PE file header, so the raw field is cast
        /// straight to this enum. Any other value becomes an unnamed member, not Unknown.
        /// </summary>
        public enum MachineType
        {
            Unknown = 0,
            x86     = 0x014c,
            i64     = 0x0200,
            x64     = 0x8664
        }
        #endregion

        #region --- Fields ---
        private System.ComponentModel.IContainer components;
        private TextBox textBox_Path;
        private Button button_Browse;
        private Button button_Copy;
        private FolderBrowserDialog folderBrowserDialog1;
        private Button button_Cancel;
        private string ab_path = "";
        #endregion

        #region --- Constructors ---
        public AbPathSelectDlg()
        {
            InitializeComponent();
        }
        #endregion

        #region --- Methods ---
        /// <summary>
        /// Utility function: Get machine type from a Windows executable file
        /// </summary>
        /// <param name="fileName">Targe file name</param>
        /// <returns>Machine type</returns>
        public MachineType GetAppCompiledMachineType(string fileName)
        {
            // Only the first 4096 bytes are read. If the offset stored at 0x3c points past them,
            // the lookup throws and Unknown is returned, the same as for a missing or unreadable
            // file.
            byte[] data = new byte[4096];
            MachineType ret = MachineType.Unknown;
            try
            {
                using (Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    stream.Read(data, 0, 4096);
                }
                // For example, an offset of 0x80 here means the machine field is read at 0x84,
                // just after the four-byte PE signature.
                int PE_HEADER_ADDR = BitConverter.ToInt32(data, 0x3c);
                ret = (MachineType)BitConverter.ToUInt16(data, PE_HEADER_ADDR + 4);
            }
            catch (Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// Workaround to show selector in a separate thread with STA
        /// </summary>
        /// <param name="dialog">Dialog to show</param>
        /// <returns>Drialog result</returns>
        private DialogResult STAShowDialog(FolderBrowserDialog dialog)
        {
            DialogState state = new DialogState();
            state.dialog = dialog;
            Thread t = new Thread(new ThreadStart(state.ThreadProcShowDialog));
            t.SetApartmentState(ApartmentState.STA); 
            t.Start();
            t.Join();
            return state.result;
        }
        #endregion

        #region --- Event handlers ---
        /// <summary>
        /// "Browse" button click event handler
        /// </summary>
        /// <param name="sender">Control that initiated event</param>
        /// <param name="e">Event object</param>
        private void button_Browse_Click(object sender, EventArgs e)
        {
            bool b_Exit = false;

            // Repeats until a folder holding Broker.exe is picked, the retry prompt is cancelled,
            // or the browser itself is cancelled. The text box shows the chosen folder even when
            // Broker.exe is missing, so Copy can still use it.
            while (!b_Exit)
            {
                if (STAShowDialog(folderBrowserDialog1) == DialogResult.OK)
                {
                    string[] ab_exe = Directory.GetFiles(folderBrowserDialog1.SelectedPath, "Broker.exe", SearchOption.TopDirectoryOnly);
                    textBox_Path.Text = folderBrowserDialog1.SelectedPath;

                    if (ab_exe != null && ab_exe.ToList().Count > 0)
                    {
                        b_Exit = true;
                    }

                    if (!b_Exit && MessageBox.Show("Broker.exe isn't found! Do you want to select another path?", 
                                                   "Amibroker isn't found", 
                                                   MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Cancel)
                    {
                        b_Exit = true;
                    }
                }
                else
                {
                    b_Exit = true;
                }
            }
        }

        /// <summary>
        /// "Copy plug-in files" button click event handler
        /// </summary>
        /// <param name="sender">Control that initiated event</param>
        /// <param name="e">Event object</param>
        private void button_Copy_Click(object sender, EventArgs e)
        {
            string destinationPath = "";
            string sourcePath = "";

            // The folder shown in the text box is used as is, whether Browse put it there or it was
            // typed. An empty box makes the click do nothing except close the form.
            ab_path = textBox_Path.Text;

            if (ab_path.Length > 0)
            {
	      string formatsDir;
                sourcePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // This is taken before the x64 subfolder is appended, so format files always come
                // from the base folder and only the plug-in follows the build. With base C:\Setup,
                // formats come from C:\Setup\AB_LDB_format files, and for a 64-bit Broker.exe the
                // plug-in comes from C:\Setup\x64.
                formatsDir = sourcePath + @"\AB_LDB_format files";

                // Select plug-in version depending on the AmiBroker build
                if (GetAppCompiledMachineType(ab_path + "\\Broker.exe") == MachineType.x64)
                {
                    // Amibroker x64 found, use x64 plugin version
                    sourcePath += @"\x64";
                }
                
                destinationPath = ab_path + @"\Formats"; // story in different var, assignment below will override
                ab_path += @"\Plugins";

                // Copy Plug-in files
                try
                {
                    File.Copy(sourcePath + @"\SelneBex.Velocity.Ab.Plugin.dll", ab_path + @"\SelneBex.Velocity.Ab.Plugin.dll", true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Plug-in file copy error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                try
                {
                    // The debug symbols are optional, so a failed copy is ignored.
                    File.Copy(sourcePath + @"\SelneBex.Velocity.Ab.Plugin.pdb", ab_path + @"\SelneBex.Velocity.Ab.Plugin.pdb", true);
                }
                catch (Exception)
                {
                }
                try
                {
                    File.Copy(formatsDir + @"\selnebexintraday.format", destinationPath + @"\selnebexintraday.format", true);
                    File.Copy(formatsDir + @"\selnebexeod.format", destinationPath + @"\selnebexeod.format", true);
                    MessageBox.Show("Format files copied to " + destinationPath );
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private void button_Cancel_Click(object sender, EventArgs e)
        {

        }//button_Cancel_Click
        #endregion

        #region --- Boilerplate code ---
        protected override void Dispose (bool disposing)
		{
            if (disposing && (components != null)) 
			{
                components.Dispose();
            }
            base.Dispose( disposing );
        }
        #region --- Code generated by Visual Studio Designer ---
        private void InitializeComponent()
        {
            this.textBox_Path = new System.Windows.Forms.TextBox();
            this.button_Browse = new System.Windows.Forms.Button();
            this.button_Copy = new System.Windows.Forms.Button();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.button_Cancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // textBox_Path
            // 
            this.textBox_Path.Location = new System.Drawing.Point(13, 13);
            this.textBox_Path.Name = "textBox_Path";
            this.textBox_Path.Size = new System.Drawing.Size(637, 20);
            this.textBox_Path.TabIndex = 0;
            // 
            // button_Browse
            // 
            this.button_Browse.Location = new System.Drawing.Point(656, 11);
            this.button_Browse.Name = "button_Browse";
            this.button_Browse.Size = new System.Drawing.Size(75, 23);
            this.button_Browse.TabIndex = 1;
            this.button_Browse.Text = "Browse...";
            this.button_Browse.UseVisualStyleBackColor = true;
            this.button_Browse.Click += new System.EventHandler(this.button_Browse_Click);
            // 
            // button_Copy
            // 
            this.button_Copy.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.button_Copy.Location = new System.Drawing.Point(13, 54);
            this.button_Copy.Name = "button_Copy";
            this.button_Copy.Size = new System.Drawing.Size(127, 23);
            this.button_Copy.TabIndex = 2;
            this.button_Copy.Text = "Copy plug-in files";
            this.button_Copy.UseVisualStyleBackColor = true;
            this.button_Copy.Click += new System.EventHandler(this.button_Copy_Click);
            // 
            // folderBrowserDialog1
            // 
            this.folderBrowserDialog1.Description = "Select AmiBroker installation directory";
            // 
            // button_Cancel
            // 
            this.button_Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button_Cancel.Location = new System.Drawing.Point(548, 54);
            this.button_Cancel.Name = "button_Cancel";
            this.button_Cancel.Size = new System.Drawing.Size(182, 23);
            this.button_Cancel.TabIndex = 3;
            this.button_Cancel.Text = "Cancel (Do not Have Amibroker Installed) ";
            this.button_Cancel.UseVisualStyleBackColor = true;
            this.button_Cancel.Click += new System.EventHandler(this.button_Cancel_Click);
            // 
            // AbPathSelectDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(743, 89);
            this.Controls.Add(this.button_Cancel);
            this.Controls.Add(this.button_Copy);
            this.Controls.Add(this.button_Browse);
            this.Controls.Add(this.textBox_Path);
            this.Name = "AbPathSelectDlg";
            this.Text = "Please select AmiBroker installation path";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
        #endregion
    }
    #region --- DialogState class definition ---
    /// <summary>
    /// Carries the dialog into the STA thread and its result back out. The result is only valid
    /// after the thread has been joined.
    /// </summary>
    public class DialogState
    {
        public DialogResult result;
        public FolderBrowserDialog dialog;

        public void ThreadProcShowDialog()
        {
            result = dialog.ShowDialog();
        }
    }
    #endregion
}//namespace SelneBex.Velocity.Setup.Custom
