using System.Windows.Forms;

namespace BrowserSubprocess
{
    /// <summary>
    /// 主窗口
    /// </summary>
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets an 800×450 client area and the title; ResumeLayout(false) skips a forced layout
        /// pass.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Name = "Form1";
            this.Text = "BrowserSubprocess";
            this.ResumeLayout(false);
        }
    }
}
