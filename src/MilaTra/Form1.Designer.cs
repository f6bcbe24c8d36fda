using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MilaTra
{
    partial class Form1
    {
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
            webViewMain = new Microsoft.Web.WebView2.WinForms.WebView2();
            notifyIconObject = new NotifyIcon(components);
            ((ISupportInitialize)webViewMain).BeginInit();
            SuspendLayout();
            // 
            // webViewMain
            // 
            webViewMain.AllowExternalDrop = true;
            webViewMain.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            webViewMain.CreationProperties = null;
            webViewMain.DefaultBackgroundColor = Color.White;
            webViewMain.Location = new Point(1, -1);
            webViewMain.Name = "webViewMain";
            webViewMain.Size = new Size(1584, 817);
            webViewMain.TabIndex = 1;
            webViewMain.ZoomFactor = 1D;
            // 
            // notifyIconObject
            // 
            notifyIconObject.Icon = (Icon)resources.GetObject("notifyIconObject.Icon");
            notifyIconObject.Text = "JalviDex app";
            notifyIconObject.Visible = true;
            notifyIconObject.MouseDoubleClick += SystemTrayIconDoubleClick;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1588, 857);
            Controls.Add(webViewMain);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "Form1";
            Text = "JalviDex Manager";
            FormClosing += Form1_FormClosing;
            Load += Form1_Load;
            ((ISupportInitialize)webViewMain).EndInit();
            ResumeLayout(false);
        }


        #endregion

        
		private Microsoft.Web.WebView2.WinForms.WebView2 webViewMain;
		private NotifyIcon notifyIconObject;
	}
}
