using System;


using System.Drawing;
using System.Windows.Forms;

namespace  PELTELOR.ElreVia.DeviceEditorModbus.EditorPages
{
partial class ModbusSlavePage
{

  private System.Windows.Forms.GroupBox groupBox1;
  private System.Windows.Forms.Label _slbSlaveAddress;
  private System.Windows.Forms.TextBox _tbSlaveAddress;
  private System.Windows.Forms.Label _slbResponseTimeout;
  private System.Windows.Forms.ErrorProvider errorProvider1;
  private System.Windows.Forms.TextBox _tbResponseTimeOut;
  private System.Windows.Forms.PictureBox pictureBox1;
  // nötig für den Visual Designer
  private System.ComponentModel.IContainer components = null;
  protected override void Dispose(bool disposing)
  {
    if (disposing && (components != null))
    {
      components.Dispose();
    }
    base.Dispose(disposing);
  }

  //Hinweis: Die folgende Prozedur ist für den Windows Form-Designer erforderlich
  //Sie kann mit dem Windows Form-Designer modifiziert werden.
  //  Verwenden Sie nicht den Code-Editor zur Bearbeitung.
  /// <summary>
  /// Required method for Designer support - do not modify
  /// the contents of this method with the code editor.
  /// </summary>
  private void InitializeComponent()
  {
      this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModbusSlavePage));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this._tbResponseTimeOut = new System.Windows.Forms.TextBox();
            this._tbSlaveAddress = new System.Windows.Forms.TextBox();
            this._slbSlaveAddress = new System.Windows.Forms.Label();
            this._slbResponseTimeout = new System.Windows.Forms.Label();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
         
            this.groupBox1.Controls.Add(this.pictureBox1);
            this.groupBox1.Controls.Add(this._tbResponseTimeOut);
            this.groupBox1.Controls.Add(this._tbSlaveAddress);
            this.groupBox1.Controls.Add(this._slbSlaveAddress);
            this.groupBox1.Controls.Add(this._slbResponseTimeout);
            this.groupBox1.ForeColor = System.Drawing.SystemColors.ControlText;
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(strings.Modbuslogo));
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // _tbResponseTimeOut
            // 
            resources.ApplyResources(this._tbResponseTimeOut, "_tbResponseTimeOut");
            this._tbResponseTimeOut.Name = "_tbResponseTimeOut";
            this._tbResponseTimeOut.TextChanged += new System.EventHandler(this._tbResponseTimeout_TextChanged);
            // 
            // _tbSlaveAddress
            // 
            resources.ApplyResources(this._tbSlaveAddress, "_tbSlaveAddress");
            this._tbSlaveAddress.Name = "_tbSlaveAddress";
            this._tbSlaveAddress.TextChanged += new System.EventHandler(this._tbSlaveAddress_TextChanged);
            // 
            // _slbSlaveAddress
            // 
            resources.ApplyResources(this._slbSlaveAddress, "_slbSlaveAddress");
            this._slbSlaveAddress.Name = "_slbSlaveAddress";
            // 
            // _slbResponseTimeout
            // 
            resources.ApplyResources(this._slbResponseTimeout, "_slbResponseTimeout");
            this._slbResponseTimeout.Name = "_slbResponseTimeout";
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // ModbusSlavePage
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.groupBox1);
            this.Name = "ModbusSlavePage";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);
      }
}
}
