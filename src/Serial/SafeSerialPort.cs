using System;
using System.IO.Ports;
using System.ComponentModel;
using LORRIVEX.Logging;

namespace LORRIVEX.Comms.Serial
{
	/// <summary>
	/// Wrapper to handle unexpected exceptions in the user gettable properties of SerialPort class.
	/// </summary>
	public class SafeSerialPort : SerialPort
	{
		private IContainer _container = null;

		/// <summary>
		/// Initializes a new instance of the System.IO.Ports.SerialPort class using the specified component container.
		/// </summary>
		/// <param name="container">The System.ComponentModel.IContainer to which the serial port is added.</param>
		public SafeSerialPort(IContainer container) : base(container)
		{
			_container = container;
		}

		/// <summary>
		/// Opens a new serial port connection.
		/// </summary>
		public void Open()
		{
			try
			{
				base.Open();
				GC.SuppressFinalize(this.BaseStream);
			}
			catch (Exception e)
			{
				ApplicationLogger.LogError("Could not open serial port: ", e);
				throw;
			}
		}

		/// <summary>
		/// Releases all resources used by the System.IO.Ports.SerialPort.
		/// </summary>
		public new void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Releases the unmanaged resources used by the System.IO.Ports.SerialPort and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			// Only this port leaves the container; the other components in it stay.
			if (disposing && _container != null)
			{
				_container.Remove(this);
			}

			try
			{
				if (this.IsOpen)
				{
					System.GC.ReRegisterForFinalize(this.BaseStream);
				}
			}
			catch (Exception e)
			{
				ApplicationLogger.LogError("Could not dispose serial port: ", e);
			}

			base.Dispose(disposing);
		}
	}
}
