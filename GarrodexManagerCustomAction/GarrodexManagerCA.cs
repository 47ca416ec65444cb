/*
 * Setup dialog that on load reads GarrodexManager.exe.config from this executable's folder and
 * shows the tcp server remoting channel's port for editing. On Ok it writes the port back, saves
 * the file and, if ticked, starts the GarrodexManager service. The load handler fills docXml and
 * nodeTcpServer, which the Ok handler then uses. Errors in both handlers are swallowed.
 */
using System;
using System.IO;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.ServiceProcess;

namespace GarrodexManagerCustomAction
{
	public class GarrodexManagerCA : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.TextBox editManagerPort;
		private System.Windows.Forms.Label labManagerPort;
		private System.Xml.XmlDocument docXml;
		/// <summary>
		/// Stays null when no matching channel is found, so the Ok handler skips the port write.
		/// </summary>
		private System.Xml.XmlNode nodeTcpServer;
		private System.Windows.Forms.CheckBox chkAutoStart;
		private string configFilePath = "";
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public GarrodexManagerCA()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.btnOk = new System.Windows.Forms.Button();
			this.chkAutoStart = new System.Windows.Forms.CheckBox();
			this.editManagerPort = new System.Windows.Forms.TextBox();
			this.labManagerPort = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point(240, 48);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(64, 24);
			this.btnOk.TabIndex = 1;
			this.btnOk.Text = "Ok";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// chkAutoStart
			// 
			this.chkAutoStart.Checked = true;
			this.chkAutoStart.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkAutoStart.Location = new System.Drawing.Point(32, 56);
			this.chkAutoStart.Name = "chkAutoStart";
			this.chkAutoStart.Size = new System.Drawing.Size(200, 16);
			this.chkAutoStart.TabIndex = 5;
			this.chkAutoStart.Text = "Start GarrodexManager after installation";
			// 
			// editManagerPort
			// 
			this.editManagerPort.Location = new System.Drawing.Point(104, 32);
			this.editManagerPort.Name = "editManagerPort";
			this.editManagerPort.Size = new System.Drawing.Size(56, 20);
			this.editManagerPort.TabIndex = 6;
			this.editManagerPort.Text = "9001";
			// 
			// labManagerPort
			// 
			this.labManagerPort.Location = new System.Drawing.Point(16, 32);
			this.labManagerPort.Name = "labManagerPort";
			this.labManagerPort.Size = new System.Drawing.Size(80, 16);
			this.labManagerPort.TabIndex = 9;
			this.labManagerPort.Text = "Manager port";
			this.labManagerPort.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// GarrodexManagerCA
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(330, 104);
			this.ControlBox = false;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.labManagerPort,
																		  this.editManagerPort,
																		  this.chkAutoStart,
																		  this.btnOk});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "GarrodexManagerCA";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "GarrodexManager Setup";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.GarrodexManagerCA_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new GarrodexManagerCA());
		}

		private void btnOk_Click(object sender, System.EventArgs e)
		{
			try
			{
				if(nodeTcpServer != null)
				{
					nodeTcpServer.Attributes["port"].Value = editManagerPort.Text;
				}
				// If loading failed, docXml is null, so this throws and the catch goes straight to
				// Close.
				docXml.Save(configFilePath);

				if(chkAutoStart.Checked)
				{
					ServiceController sc = new ServiceController("GarrodexManager");
					sc.Start();
				}
			}
			catch (System.Exception)
			{
			}		
			this.Close();
		}

		private void GarrodexManagerCA_Load(object sender, System.EventArgs e)
		{
			try
			{
				configFilePath = Path.Combine(new FileInfo(Application.ExecutablePath).DirectoryName, "GarrodexManager.exe.config");
				docXml = new XmlDocument();
				// A null resolver keeps the load from fetching external DTDs or entities.
				docXml.XmlResolver = null;
				docXml.Load(configFilePath);

				XmlNode root = docXml.DocumentElement;
				// Only the first channel whose ref is "tcp server" is used, and its port replaces
				// the default 9001.
				XmlNodeList nodes = root.SelectNodes("/configuration/system.runtime.remoting/application/channels/channel[@ref=\"tcp server\"]");
				if(nodes.Count > 0)
				{
					nodeTcpServer = nodes[0];
					editManagerPort.Text = nodes[0].Attributes["port"].Value;
				}
			}
			catch (System.Exception)
			{
				// A null docXml tells btnOk_Click that loading failed.
				docXml = null;
			}
		}
	}
}
