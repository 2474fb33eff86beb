/*
 * A fixed dialog whose Load handler copies the public fields into the caption, the label and the
 * picture box. Set the three fields before showing the form, because they are read only once, when
 * it loads.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace VparFromD
{
    /// <summary>
    /// Message dialog of the maker's library: the title as caption, a picture, the text and OK.
    /// </summary>
    public class frmMessage : System.Windows.Forms.Form
    {
        public string sMessage = "";
        public string sTieude = "";
        public string sNamePath = "";
        private System.Windows.Forms.PictureBox picImage;
        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.Button btnOK;

        public frmMessage()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.picImage = new System.Windows.Forms.PictureBox();
            this.lblMessage = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.picImage.Location = new System.Drawing.Point(12, 12);
            this.picImage.Size = new System.Drawing.Size(48, 48);
            this.picImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.lblMessage.Location = new System.Drawing.Point(72, 12);
            this.lblMessage.Size = new System.Drawing.Size(220, 48);
            this.lblMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(117, 72);
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.Text = "OK";
            this.AcceptButton = this.btnOK;
            this.ClientSize = new System.Drawing.Size(304, 107);
            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.picImage, this.lblMessage, this.btnOK });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmMessage";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.frmMessage_Load);
            this.ResumeLayout(false);
        }

        private void frmMessage_Load(object sender, System.EventArgs e)
        {
            this.Text = sTieude;
            lblMessage.Text = sMessage;
            if (File.Exists(sNamePath))
            {
                // Copying into a new Bitmap lets the file stream close without the picture losing
                // its data.
                using (FileStream fs = File.OpenRead(sNamePath))
                    picImage.Image = new Bitmap(Image.FromStream(fs));
            }
        }
    }
}
