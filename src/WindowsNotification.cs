/*
 * Serves as the base for device handlers that learn of device arrivals and removals from Windows
 * WM_DEVICECHANGE messages. The constructor shows a hidden NotificationForm and registers its
 * window handle for notifications about the given device interface GUID. The form passes every
 * message to NotificationWndProc, which keeps only device-interface arrival and removal events and
 * hands them to the two abstract methods a subclass implements. Dispose undoes the registration
 * and closes the form.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RALMEDEX.DASLib.Connection.USBFramework;
using RALMEDEX.DASLib.Connection.USBFramework.FileIODeclarations;
using RALMEDEX.DASLib.DASResource;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.DASFactory
{
	internal abstract class WindowsNotification : DeviceHandling
	{
		#region WinUSB Interface Subclass
		/// <summary>
		/// A tool window used only to receive window messages; opacity 0, a 5 by 5 size and no
		/// taskbar entry or icon keep it out of sight.
		/// </summary>
		internal class NotificationForm : Form
		{
			public delegate void WinMsgProc(ref Message m);
			readonly WinMsgProc mDetector;

			private Label label1;

			public NotificationForm(WinMsgProc detector)
			{
				mDetector = detector;
				MinimizeBox = false;
				MaximizeBox = false;
				ShowInTaskbar = false;
				ShowIcon = false;
				FormBorderStyle = FormBorderStyle.FixedToolWindow;
				Load += Load_Form;
				Activated += Form_Activated;
			}

			private void Load_Form(object sender, EventArgs e)
			{
				InitializeComponent();
				Size = new System.Drawing.Size(5, 5);
			}

			private void Form_Activated(object sender, EventArgs e)
			{
			}

			protected override void WndProc(ref Message m)
			{
				// Default processing runs first, then every message goes to the detector, which
				// does its own filtering.
				base.WndProc(ref m);
				if (mDetector != null)
				{
					mDetector(ref m);
				}
			}

			private void InitializeComponent()
			{
				label1 = new Label();
				SuspendLayout();
				// 
				// label1
				// 
				label1.AutoSize = true;
				label1.Location = new System.Drawing.Point(13, 30);
				label1.Name = "label1";
				label1.Size = new System.Drawing.Size(314, 13);
				label1.TabIndex = 0;
				label1.Text = "This is an invisible form.";
				// 
				// NotificationForm
				// 
				ClientSize = new System.Drawing.Size(360, 80);
				Controls.Add(label1);
				Name = "NotificationForm";
				Opacity = 0D;
				ResumeLayout(false);
				PerformLayout();
			}
		}
		#endregion WinUSB Interface Subclass

        protected FileIODeclarations.SECURITY_ATTRIBUTES Security;

        protected RALMEDEX.DASLib.Connection.USBFramework.DeviceManagement MyDeviceManagement;

        protected IntPtr RecipientHandle;

        protected IntPtr DeviceNotifyHandle;

        protected NotificationForm NotificationWindow;

		public WindowsNotification(DASFactory _factory, UpdateFinishedEventHandler _SerialUpdateFinished, Guid _guid)
			: base(_factory, _SerialUpdateFinished)
        {
			DeviceGuid = Guid.Empty;
            MyDeviceManagement = new RALMEDEX.DASLib.Connection.USBFramework.DeviceManagement();
            Security = new FileIODeclarations.SECURITY_ATTRIBUTES();
			Security.lpSecurityDescriptor = 0;
			Security.bInheritHandle = Convert.ToInt32(true);
			Security.nLength = Marshal.SizeOf(Security);
			DeviceGuid = _guid;

            NotificationWindow = new NotificationForm(NotificationWndProc);
            NotificationWindow.Show();
            DeviceNotifyHandle = System.IntPtr.Zero;
            RecipientHandle = NotificationWindow.Handle;

            // On success DeviceNotifyHandle holds the registration that Dispose later releases; on
            // failure the form is closed before throwing, so no window stays open.
            if (!MyDeviceManagement.RegisterForDeviceNotifications(RecipientHandle, DeviceGuid, ref DeviceNotifyHandle))
            {
                NotificationWindow.Close();
                throw new Exception("DASFactory.WindowsNotification: Unable to register device");
            }
        }

        protected Guid DeviceGuid;

        public override void Dispose()
        {
            // Unregisters only when registration produced a handle, then closes the form before
            // the base cleanup.
            if (this.DeviceNotifyHandle != IntPtr.Zero)
            {
                this.MyDeviceManagement.StopReceivingDeviceNotifications(this.DeviceNotifyHandle);
            }
			this.NotificationWindow.Close();
			base.Dispose();
        }
        #region Notification Methods

        /// <summary>
        /// For arrival and remove-complete messages, lParam points to a broadcast header whose
        /// device type is the 32-bit value at offset 4. Only device-interface events reach the
        /// subclass; other device types and other device-change messages are ignored.
        /// </summary>
        protected virtual void NotificationWndProc(ref Message m)
        {
            // Check the type of message
            // Is this a device change message?
            if (m.Msg != FileIO.WM_DEVICECHANGE)
                return;
            // Is this a device arrival event?
            if (((int)m.WParam == FileIO.DBT_DEVICEARRIVAL))
            {
                // Find out what kind of device arrival event this is
                if (Marshal.ReadInt32(m.LParam, 4) == FileIO.DBT_DEVTYP_DEVICEINTERFACE)
                {
                    NotificationDeviceArrived(ref m);
                }
                return;
            }
            // Is this a device removal event?
            if (((int)m.WParam == FileIO.DBT_DEVICEREMOVECOMPLETE))
            {
                // Find out what kind of device removal event this is
                if ((Marshal.ReadInt32(m.LParam, 4) == FileIO.DBT_DEVTYP_DEVICEINTERFACE))
                {
					NotificationDeviceRemoved(ref m);
                }
                return;
            }

        }
        #endregion

        protected abstract void NotificationDeviceArrived(ref Message m);

        protected abstract void NotificationDeviceRemoved(ref Message m);
    }
}
