namespace NotifyMeWhen;

partial class frmAbout
{
    private System.ComponentModel.IContainer components;

    private Label lblProduct;
    private Label lblVersion;
    private Label lblLicense;
    private Button cmdClose;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        lblProduct = new Label();
        lblVersion = new Label();
        lblLicense = new Label();
        cmdClose = new Button();
        SuspendLayout();
        // 
        // lblProduct
        // 
        lblProduct.AutoSize = true;
        lblProduct.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
        lblProduct.Location = new Point(20, 20);
        lblProduct.Name = "lblProduct";
        lblProduct.TabIndex = 0;
        lblProduct.Text = "NotifyMeWhen";
        // 
        // lblVersion
        // 
        lblVersion.AutoSize = true;
        lblVersion.Location = new Point(20, 56);
        lblVersion.Name = "lblVersion";
        lblVersion.TabIndex = 1;
        // 
        // lblLicense
        // 
        lblLicense.AutoSize = true;
        lblLicense.Location = new Point(20, 80);
        lblLicense.MaximumSize = new Size(520, 0);
        lblLicense.Name = "lblLicense";
        lblLicense.TabIndex = 2;
        // 
        // cmdClose
        // 
        cmdClose.Location = new Point(455, 140);
        cmdClose.Name = "cmdClose";
        cmdClose.Size = new Size(85, 27);
        cmdClose.TabIndex = 3;
        cmdClose.Text = "Close";
        cmdClose.Click += cmdClose_Click;
        // 
        // frmAbout
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(560, 180);
        Controls.Add(lblProduct);
        Controls.Add(lblVersion);
        Controls.Add(lblLicense);
        Controls.Add(cmdClose);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Name = "frmAbout";
        Text = "About - NotifyMeWhen";
        ResumeLayout(false);
        PerformLayout();
    }
}
