/*
 * A dialog that lists connected FTDI devices by serial number and lets the user type a new serial
 * number, pick an XML configuration, or both, then writes the choice through FTDIUtil. While the
 * form is shown, a timer reloads the device list every two seconds and keeps the current selection
 * if that serial is still present. The Apply button's Enabled state also serves as the
 * pending-change flag: typing a serial or choosing a file sets it, a successful Apply clears it,
 * and OK reads it. Failures are shown in a message box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Gardezo.FTDISharp
{
	public class FTDIConfigForm : Form
	{
		private IContainer components;
		private Button m_okBtn;
		private TextBox m_snTB;
		private Button m_selectFileBtn;
		private ComboBox m_devCB;
		private Label label1;
		private Label label2;
		private Button m_cancelBtn;
		private Button m_applyBtn;
		private TextBox m_confFileTB;
		private Label label3;
		/// <summary>
		/// This is a Windows Forms timer, so UpdateDevices runs on the UI thread and can touch the
		/// combo box directly.
		/// </summary>
		private Timer m_timer = new Timer();

		public FTDIConfigForm()
		{
			InitializeComponent();

			m_timer.Tick += new EventHandler( OnTimerTick );
			m_timer.Interval = 2000;
		}

		private void OnTimerTick( object sender, EventArgs e )
		{
			UpdateDevices();
		}

		private void UpdateDevices()
		{
			// Read before Clear because clearing the items drops the selection; e.g. "B" stays
			// selected in ["A","B"], but if "B" is unplugged, index 0 ("A") is selected instead.
			string original = ( string )m_devCB.SelectedItem;

			List<string> serials = FTDIUtil.GetUSBDeviceList();

			m_devCB.Items.Clear();
			// With no devices the combo stays empty, and Apply then returns at the null-serial
			// check.
			if ( serials.Count > 0 )
			{
				m_devCB.Items.AddRange( serials.ToArray() );

				if ( !string.IsNullOrEmpty(original) && m_devCB.Items.Contains( original ) )
				{
					m_devCB.SelectedItem = original;
				}
				else
				{
					m_devCB.SelectedIndex = 0;
				}
			}
		}

		protected override void OnShown( EventArgs e )
		{
			base.OnShown( e );

			UpdateDevices();

			// The form opens with nothing pending, so OK simply closes until the user edits
			// something.
			m_applyBtn.Enabled = false;

			m_timer.Start();
		}

		protected override void OnClosing( CancelEventArgs e )
		{
			base.OnClosing( e );

			m_timer.Stop();
		}

		private bool HasChanged
		{
			get { return this.m_applyBtn.Enabled; }
		}

		private void Apply()
		{
			try
			{
				// Normalised before use, e.g. " ab12 " becomes "AB12".
				string newSN = m_snTB.Text.Trim().ToUpper();

				string curSN = ( string )m_devCB.SelectedItem;
				if ( string.IsNullOrEmpty(curSN) )
					return;

				// Without a config file only the serial is rewritten, and a blank new serial means
				// there is nothing to do; with a file, the whole EEPROM image comes from the XML
				// and a blank serial keeps the file's own value.
				if ( string.IsNullOrEmpty(m_confFileTB.Text) )
				{
					if ( string.IsNullOrEmpty( newSN ) )
						return;

					FTDIUtil.SetSerialNumber( curSN, newSN );
				}
				else
				{
					FTDIUtil.ConfigureFTDI( curSN, m_confFileTB.Text, newSN  );
				}

				// Reached only on success; an exception or early return leaves Apply enabled, so
				// OK will try again.
				this.m_applyBtn.Enabled = false;

				// Reloads the list because the device now enumerates under its new serial.
				UpdateDevices();
			}
			catch ( Exception ex )
			{
				MessageBox.Show( ex.Message, "Error" );
			}
		}

		private void OnOkBtnClick( object sender, EventArgs e )
		{
			if ( HasChanged )
				Apply();

			Close();
		}

		private void OnSelectFileBtnClick( object sender, EventArgs e )
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Filter = "FTDI configurations (*.xml)|*.xml|All files|*.*";
			if ( dlg.ShowDialog() == DialogResult.OK )
			{
				m_confFileTB.Text = dlg.FileName;
				m_applyBtn.Enabled = true;
			}
		}

		private void OnCancelBtnClick( object sender, EventArgs e )
		{
			Close();
		}

		private void OnApplyBtnClick( object sender, EventArgs e )
		{
			Apply();
		}

		private void OnSNTBChanged( object sender, EventArgs e )
		{
			m_applyBtn.Enabled = true;
		}

		private void OnDevCBChanged( object sender, EventArgs e )
		{
		}

		protected override void Dispose( bool disposing )
		{
			if ( disposing && ( components != null ) )
				components.Dispose();
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.m_okBtn = new System.Windows.Forms.Button();
			this.m_snTB = new System.Windows.Forms.TextBox();
			this.m_selectFileBtn = new System.Windows.Forms.Button();
			this.m_devCB = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.m_cancelBtn = new System.Windows.Forms.Button();
			this.m_applyBtn = new System.Windows.Forms.Button();
			this.m_confFileTB = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// m_okBtn
			// 
			this.m_okBtn.Location = new System.Drawing.Point(164, 100);
			this.m_okBtn.Name = "m_okBtn";
			this.m_okBtn.Size = new System.Drawing.Size(75, 23);
			this.m_okBtn.TabIndex = 1;
			this.m_okBtn.Text = "OK";
			this.m_okBtn.UseVisualStyleBackColor = true;
			this.m_okBtn.Click += new System.EventHandler(this.OnOkBtnClick);
			// 
			// m_snTB
			// 
			this.m_snTB.Location = new System.Drawing.Point(65, 36);
			this.m_snTB.Name = "m_snTB";
			this.m_snTB.Size = new System.Drawing.Size(153, 20);
			this.m_snTB.TabIndex = 2;
			this.m_snTB.TextChanged += new System.EventHandler(this.OnSNTBChanged);
			// 
			// m_selectFileBtn
			// 
			this.m_selectFileBtn.Location = new System.Drawing.Point(326, 62);
			this.m_selectFileBtn.Name = "m_selectFileBtn";
			this.m_selectFileBtn.Size = new System.Drawing.Size(75, 23);
			this.m_selectFileBtn.TabIndex = 3;
			this.m_selectFileBtn.Text = "Select...";
			this.m_selectFileBtn.UseVisualStyleBackColor = true;
			this.m_selectFileBtn.Click += new System.EventHandler(this.OnSelectFileBtnClick);
			// 
			// m_devCB
			// 
			this.m_devCB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.m_devCB.FormattingEnabled = true;
			this.m_devCB.Location = new System.Drawing.Point(65, 9);
			this.m_devCB.Name = "m_devCB";
			this.m_devCB.Size = new System.Drawing.Size(153, 21);
			this.m_devCB.TabIndex = 4;
			this.m_devCB.SelectedIndexChanged += new System.EventHandler(this.OnDevCBChanged);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 12);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(41, 13);
			this.label1.TabIndex = 5;
			this.label1.Text = "Device";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 39);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(47, 13);
			this.label2.TabIndex = 6;
			this.label2.Text = "New SN";
			// 
			// m_cancelBtn
			// 
			this.m_cancelBtn.Location = new System.Drawing.Point(245, 100);
			this.m_cancelBtn.Name = "m_cancelBtn";
			this.m_cancelBtn.Size = new System.Drawing.Size(75, 23);
			this.m_cancelBtn.TabIndex = 7;
			this.m_cancelBtn.Text = "Cancel";
			this.m_cancelBtn.UseVisualStyleBackColor = true;
			this.m_cancelBtn.Click += new System.EventHandler(this.OnCancelBtnClick);
			// 
			// m_applyBtn
			// 
			this.m_applyBtn.Location = new System.Drawing.Point(326, 100);
			this.m_applyBtn.Name = "m_applyBtn";
			this.m_applyBtn.Size = new System.Drawing.Size(75, 23);
			this.m_applyBtn.TabIndex = 8;
			this.m_applyBtn.Text = "Apply";
			this.m_applyBtn.UseVisualStyleBackColor = true;
			this.m_applyBtn.Click += new System.EventHandler(this.OnApplyBtnClick);
			// 
			// m_confFileTB
			// 
			this.m_confFileTB.Location = new System.Drawing.Point(65, 62);
			this.m_confFileTB.Name = "m_confFileTB";
			this.m_confFileTB.ReadOnly = true;
			this.m_confFileTB.Size = new System.Drawing.Size(255, 20);
			this.m_confFileTB.TabIndex = 9;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(12, 65);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(37, 13);
			this.label3.TabIndex = 10;
			this.label3.Text = "Config";
			// 
			// FTDIConfigForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(413, 133);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.m_confFileTB);
			this.Controls.Add(this.m_applyBtn);
			this.Controls.Add(this.m_cancelBtn);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.m_devCB);
			this.Controls.Add(this.m_selectFileBtn);
			this.Controls.Add(this.m_snTB);
			this.Controls.Add(this.m_okBtn);
			this.Name = "FTDIConfigForm";
			this.Text = "FTDI Configuration";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

	}
}
