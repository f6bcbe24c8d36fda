namespace MilaTra
{
    partial class AssignUsers
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AssignUsers));
            this.webViewApp = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)(this.webViewApp)).BeginInit();
            this.SuspendLayout();
            // 
            // webViewApp
            // 
            this.webViewApp.AllowExternalDrop = true;
            this.webViewApp.CreationProperties = null;
            this.webViewApp.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webViewApp.Location = new System.Drawing.Point(-3, 2);
            this.webViewApp.Name = "webViewApp";
            this.webViewApp.Size = new System.Drawing.Size(801, 450);
            this.webViewApp.TabIndex = 0;
            this.webViewApp.ZoomFactor = 1D;
            // 
            // AssignUsers
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.webViewApp);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "AssignUsers";
            this.Text = "Create Users - portal.example";
            this.Load += new System.EventHandler(this.AssignUsers_Load);
            ((System.ComponentModel.ISupportInitialize)(this.webViewApp)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private Microsoft.Web.WebView2.WinForms.WebView2 webViewApp;
    }
}
