/*
 * Binds WPF combo boxes, found by name under a parent element, to serial port settings (port, baud
 * rate, parity, data bits, stop bits) and raises Change when the user alters one. The constructor
 * finds the boxes, fills their lists, then attaches the selection and text handlers, so the
 * initial filling raises nothing. Property setters, and through them the Config setter, write the
 * boxes while LocalLockEventChange is set, so change events fired during those writes are dropped.
 * Getters fall back to defaults when a box is missing or unreadable, and a box that was not found
 * stays null and is skipped.
 */
using FTD2XX_NET;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using System.Management;
using System.Windows.Media;
using UtilsLib;
using WpfLib;

namespace AppLib.Visual.Control
{
    public class SerialPortBaseControl
    {

	public enum ChangeEvent { Port, Baudrate, Parity, DataBits, StopBits, Handshake, Dtr, Rts };
	public delegate void ChangeEventHandler(ChangeEvent ev);
	public event ChangeEventHandler Change;
	/// <summary>
	/// Caller-side switch that suppresses Change; LocalLockEventChange is the class's own switch,
	/// held by the setters, and DoChange needs both clear.
	/// </summary>
	public bool LockEventChange { get; set; }
	/// <summary>
	/// Raises Change only when neither lock is set and someone subscribes; otherwise the event is
	/// dropped, not queued for later.
	/// </summary>
	void DoChange(ChangeEvent ev)
	{
		if (!LockEventChange && !LocalLockEventChange)
			if (Change != null)
				Change(ev);
	}



	#region SerialPort

	/// <summary>
	/// Last baud-rate text seen; the setter stores it before writing the box, so
	/// SerialPort_TextChanged finds the text equal and raises nothing, while user edits are
	/// compared against it.
	/// </summary>
	private string _Baudrate;
	protected bool LocalLockEventChange;

	public string CommPort
	{
		// Items are StackPanels built by SetPortNames whose Tag holds the bare port name, so the
		// description label never enters the result; no box or no selection gives an empty string.
		get
		{
			string result = string.Empty;
			if (SerialPort_Port != null && SerialPort_Port.SelectedItem != null)
				result = ((StackPanel)SerialPort_Port.SelectedItem).Tag.ToString();
			return result;
		}
		set
		{
			LocalLockEventChange = true;
			try
			{
				// Selects the item whose Tag equals value; an unknown port leaves the current
				// selection as it was.
				if (SerialPort_Port != null)
					for (int i = 0; i < SerialPort_Port.Items.Count; i++)
						if (((StackPanel)SerialPort_Port.Items[i]).Tag.ToString() == value)
							SerialPort_Port.SelectedIndex = i;
			}
			finally
			{
				LocalLockEventChange = false;
			}
		}
	}

	public Parity Parity
	{
		get
		{
			// Each item is a Label tagged with its Parity value by SetParity; no box or no
			// selection reads as Parity.None.
			Parity result = Parity.None;
			if (SerialPort_Parity != null && SerialPort_Parity.SelectedItem != null)
				result = (Parity)((Label)SerialPort_Parity.SelectedItem).Tag;
			return result;
		}
		set
		{
			LocalLockEventChange = true;
			try
			{
				if (SerialPort_Parity != null)
					for (int i = 0; i < SerialPort_Parity.Items.Count; i++)
						if ((Parity)((Label)SerialPort_Parity.Items[i]).Tag == value)
							SerialPort_Parity.SelectedIndex = i;
			}
			finally
			{
				LocalLockEventChange = false;
			}
		}
	}

	public int Baudrate
	{
		// The box is editable, so any typed number counts, e.g. "250000" returns 250000 though it
		// is not in the list; empty or non-numeric text returns 9600.
		get
		{
			int i;
			int result = 9600;
			if (SerialPort_Baudrate != null && int.TryParse(SerialPort_Baudrate.Text, out i))
				result = i;
			return result;
		}
		set
		{
			LocalLockEventChange = true;
			try
			{
				if (SerialPort_Baudrate != null)
				{
					_Baudrate = value.ToString();
					SerialPort_Baudrate.Text = _Baudrate;
				}
			}
			finally
			{
				LocalLockEventChange = false;
			}
		}
	}

	public int StopBits
	{
		// Returns the raw count typed in the box, not a System.IO.Ports.StopBits value; unreadable
		// text gives 1.
		get
		{
			int i;
			int result = 1;
			if (SerialPort_StopBits != null && int.TryParse(SerialPort_StopBits.Text, out i))
				result = i;
			return result;
		}
		set
		{
			LocalLockEventChange = true;
			try
			{
				if (SerialPort_StopBits != null)
					SerialPort_StopBits.Text = value.ToString();
			}
			finally
			{
				LocalLockEventChange = false;
			}
		}
	}

	public int DataBits
	{
		get
		{
			int i;
			// A missing or non-numeric box yields 8 here.
			int result = 8;
			if (SerialPort_DataBits != null && int.TryParse(SerialPort_DataBits.Text, out i))
				result = i;
			return result;
		}
		set
		{
			LocalLockEventChange = true;
			try
			{
				if (SerialPort_DataBits != null)
					SerialPort_DataBits.Text = value.ToString();
			}
			finally
			{
				LocalLockEventChange = false;
			}
		}
	}

	#endregion


	#region BaseFunction
	/// <summary>
	/// Writes each present box into config and returns true when any Set call returned true. Baud
	/// rate is written only when its text parses, data and stop bits go in as their raw text, and
	/// parity goes through CommSerial.Parity_ToString.
	/// </summary>
	private bool ModifyConfig(StringUtils.ConfigParams config)
	{
		bool fOK = false;
		int i;

		if (SerialPort_Port != null)
			fOK |= config.SetString(Lib.Comm.NetUtils.cfgComPort, CommPort);
		if (SerialPort_Baudrate != null && int.TryParse(SerialPort_Baudrate.Text, out i))
			fOK |= config.SetInt(Lib.Comm.NetUtils.cfgBaudrate, i);
		if (SerialPort_Parity != null && SerialPort_Parity.SelectedItem != null)
		{
			Parity p = (Parity)((Label)SerialPort_Parity.SelectedItem).Tag;
			fOK |= config.SetString(Lib.Comm.NetUtils.cfgParity, Lib.Comm.CommSerial.Parity_ToString(p));
		}
		if (SerialPort_DataBits != null)
			fOK |= config.SetString(Lib.Comm.NetUtils.cfgDataBits, SerialPort_DataBits.Text);
		if (SerialPort_StopBits != null)
			fOK |= config.SetString(Lib.Comm.NetUtils.cfgStopBits, SerialPort_StopBits.Text);

		return fOK;
	}

	/// <summary>
	/// Each read builds a new ConfigParams from the current boxes. The setter applies only keys
	/// present in value, in the order port, baud rate, parity, data bits, stop bits, each through
	/// its property setter.
	/// </summary>
	public StringUtils.ConfigParams Config
	{
		get
		{
			var result = new StringUtils.ConfigParams();
			ModifyConfig(result);
			return result;
		}
		set
		{
			string s;
			if (value.GetString(Lib.Comm.NetUtils.cfgComPort, out s)) CommPort = s;

			int i;
			if (value.GetInt(Lib.Comm.NetUtils.cfgBaudrate, out i)) Baudrate = i;
			if (value.GetString(Lib.Comm.NetUtils.cfgParity, out s)) Parity = Lib.Comm.CommSerial.StringToParity(s);
			if (value.GetInt(Lib.Comm.NetUtils.cfgDataBits, out i)) DataBits = i;
			if (value.GetInt(Lib.Comm.NetUtils.cfgStopBits, out i)) StopBits = i;
		}
	}

	/// <summary>
	/// Reads the boxes afresh on every call, via Config.
	/// </summary>
	public override string ToString()
	{
		return Config.ToString();
	}
	#endregion



	#region Port

	private ComboBox SerialPort_Port;
	private System.Windows.Controls.Control SerialPort_PortLabel;

	/// <summary>
	/// Name of the Win32_PnPEntity property shown beside each port; an override returning null or
	/// empty skips the WMI query and lists bare port names.
	/// </summary>
	public virtual string PortDecriptionItem()
	{
		return "Description";
	}

	/// <summary>
	/// Lists ports from SerialPort.GetPortNames, adding a description for those matched to a PnP
	/// device whose Caption contains "(COMn)", then selects the first.
	/// </summary>
	public virtual void SetPortNames()
	{
		if (SerialPort_Port != null)
		{
			string ItemFind = PortDecriptionItem();

			var ports = new List<string>(SerialPort.GetPortNames());
			// Keyed by port name with the default string comparer, so items come out in text
			// order: COM1, COM10, COM2.
			var cports = new SortedList<string, string>(ports.Count);

			if (!string.IsNullOrEmpty(ItemFind))
			{
				// Any failure in the WMI query or while reading a caption is swallowed; ports
				// already matched keep their descriptions and the rest are added below without
				// one.
				try
				{
					using (var search = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
					{
						var objects = search.Get().Cast<ManagementBaseObject>().ToList();
						foreach (var obj in objects)
						{
							var desc = obj["Caption"].ToString();
							int pom = desc.IndexOf("(COM");
							int pomEnd = desc.IndexOf(")", pom);
							// For Caption "USB Serial Port (COM3)", pom points at "(" and pomEnd
							// at ")", and the substring gives "COM3"; pomEnd must lie beyond pom +
							// 4 so at least one character follows "COM".
							if (pomEnd > pom + 4)
							{
								desc = desc.Substring(pom + 1, pomEnd - pom - 1);
								// Each port is taken from the list once, so a second device with
								// the same port name cannot make the sorted list throw on a
								// duplicate key. It is taken only once added, with an empty
								// description when the device has none.
								if (ports.Contains(desc))
								{
									cports.Add(desc, obj[ItemFind]?.ToString() ?? string.Empty);
									ports.Remove(desc);
								}
							}
						}
					}
				}
				catch
				{
				}
			}

			// Ports that no device matched get an empty description and show only their name.
			foreach (var i in ports)
				cports.Add(i, string.Empty);

			SerialPort_Port.Items.Clear();

			foreach (var ii in cports)
			{
				// Each item is a horizontal StackPanel tagged with the port name, which CommPort
				// reads back; a grey second label is added only for a non-empty description.
				var sp = new StackPanel();
				sp.Orientation = Orientation.Horizontal;
				sp.VerticalAlignment = VerticalAlignment.Center;
				sp.Tag = ii.Key;
				sp.Margin = new Thickness(0, -2, 0, 0);

				var l = new Label();
				l.Content = ii.Key;
				l.VerticalAlignment = VerticalAlignment.Center;
				sp.Children.Add(l);

				if (!string.IsNullOrEmpty(ii.Value))
				{
					l = new Label();
					l.Content = ii.Value;
					l.VerticalAlignment = VerticalAlignment.Center;
					l.Margin = new Thickness(5, 0, 0, 0);
					l.Foreground = SystemColors.GrayTextBrush;
					sp.Children.Add(l);
				}

				SerialPort_Port.Items.Add(sp);
			}


			// An empty port list leaves nothing selected, so CommPort then returns an empty
			// string.
			if (SerialPort_Port.Items.Count > 0)
				SerialPort_Port.SelectedIndex = 0;
		}
	}


	#endregion

	#region Parity

	private ComboBox SerialPort_Parity;
	private System.Windows.Controls.Control SerialPort_ParityLabel;

	/// <summary>
	/// Fills the box with Labels whose text passes through WpfLib.Lib.LStr and whose Tag is the
	/// Parity value read back by the Parity property; the first entry, Parity.None, is selected.
	/// </summary>
	public virtual void SetParity()
	{
		if (SerialPort_Parity != null)
		{
			SerialPort_Parity.Items.Clear();

			var ci = new List<Object[]>(10);
			ci.Add(new Object[] { "bez parity", Parity.None });
			ci.Add(new Object[] { "sudá", Parity.Even });
			ci.Add(new Object[] { "lichá", Parity.Odd });
			ci.Add(new Object[] { "1", Parity.Mark });
			ci.Add(new Object[] { "0", Parity.Space });

			foreach (var pi in ci)
			{
				var l = new Label();
				l.Content = WpfLib.Lib.LStr((string)pi[0]);
				l.Tag = pi[1];
				SerialPort_Parity.Items.Add(l);
			}

			SerialPort_Parity.SelectedIndex = 0;
		}
	}

	#endregion

	#region Baudrate

	private ComboBox SerialPort_Baudrate;
	private System.Windows.Controls.Control SerialPort_BaudrateLabel;

	/// <summary>
	/// Virtual so a subclass can offer other rates; the box is made editable, so values outside
	/// this list can still be entered.
	/// </summary>
	public virtual int[] GetBaudrateList()
	{
		return new int[]
		{
			2400,
			4800,
			9600,
			14400,
			19200,
			28800,
			38400,
			57600,
			115200
		};

	}

	public virtual void SetBaudrate()
	{
		if (SerialPort_Baudrate != null)
		{
			SerialPort_Baudrate.IsReadOnly = false;
			SerialPort_Baudrate.IsEditable = true;
			var ci = GetBaudrateList();
			SerialPort_Baudrate.Items.Clear();
			foreach (var i in ci)
				SerialPort_Baudrate.Items.Add(i.ToString());

			// Goes through the property setter, which also records "9600" in _Baudrate.
			Baudrate = 9600;
		}
	}

	#endregion



	#region DataBits

	private ComboBox SerialPort_DataBits;
	private System.Windows.Controls.Control SerialPort_DataBitsLabel;

	/// <summary>
	/// Items are the ints 8 and 7; the DataBits getter parses the box text, so it reads them
	/// through their string form.
	/// </summary>
	public virtual void SetDataBits()
	{
		if (SerialPort_DataBits != null)
		{
			SerialPort_DataBits.Items.Add(8);
			SerialPort_DataBits.Items.Add(7);
			SerialPort_DataBits.Text = "8";
		}
	}

	#endregion

	#region StopBits
	private ComboBox SerialPort_StopBits;
	private System.Windows.Controls.Control SerialPort_StopBitsLabel;

	/// <summary>
	/// Offers 1 and 2 stop bits and shows 1; StopBits parses the text the same way.
	/// </summary>
	public virtual void SetStopBits()
	{
		if (SerialPort_StopBits != null)
		{
			SerialPort_StopBits.Items.Add(1);
			SerialPort_StopBits.Items.Add(2);
			SerialPort_StopBits.Text = "1";
		}
	}

	#endregion



	public SerialPortBaseControl(DependencyObject parent)
	{
        // Each control is looked up by its fixed name under parent; one not found stays null and
        // every member skips it, so a layout may leave any of them out.
        SerialPort_Port = WpfLib.Lib.FindChild<ComboBox>(parent, "SerialPort_Port");
		SerialPort_PortLabel = WpfLib.Lib.FindChild<Label>(parent, "SerialPort_PortLabel");


		SerialPort_Baudrate = WpfLib.Lib.FindChild<ComboBox>(parent, "SerialPort_Baudrate");
		SerialPort_BaudrateLabel = WpfLib.Lib.FindChild<Label>(parent, "SerialPort_BaudrateLabel");
		SerialPort_Parity = WpfLib.Lib.FindChild<ComboBox>(parent, "SerialPort_Parity");
		SerialPort_ParityLabel = WpfLib.Lib.FindChild<Label>(parent, "SerialPort_ParityLabel");
		SerialPort_DataBits = WpfLib.Lib.FindChild<ComboBox>(parent, "SerialPort_DataBits");
		SerialPort_DataBitsLabel = WpfLib.Lib.FindChild<Label>(parent, "SerialPort_DataBitsLabel");
		SerialPort_StopBits = WpfLib.Lib.FindChild<ComboBox>(parent, "SerialPort_StopBits");
		SerialPort_StopBitsLabel = WpfLib.Lib.FindChild<Label>(parent, "SerialPort_StopBitsLabel");

		// Lists are filled before any handler is attached, so building the initial state raises no
		// Change.
		SetPortNames();
		SetBaudrate();
		SetParity();
		SetDataBits();
		SetStopBits();

		if (SerialPort_Port != null)
			SerialPort_Port.SelectionChanged += SerialPort_SelectionChanged;
		// The baud box is editable, so it is watched through the routed TextBox.TextChanged event
		// from its text part rather than SelectionChanged, which also catches typed values.
		if (SerialPort_Baudrate != null)
			SerialPort_Baudrate.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(SerialPort_TextChanged));
		if (SerialPort_Parity != null)
			SerialPort_Parity.SelectionChanged += SerialPort_SelectionChanged;
		if (SerialPort_DataBits != null)
			SerialPort_DataBits.SelectionChanged += SerialPort_SelectionChanged;
		if (SerialPort_StopBits != null)
			SerialPort_StopBits.SelectionChanged += SerialPort_SelectionChanged;
	}


	void SerialPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Port and parity are read from SelectedItem, which is already current here, so their
		// Change is raised at once.
		if (sender == SerialPort_Port) DoChange(ChangeEvent.Port);
		if (sender == SerialPort_Parity) DoChange(ChangeEvent.Parity);
		// The data and stop bits are read from the box text, which the combo box updates only after
		// this event, so their Change is deferred as the baud rate's is.
		if (!LockEventChange && !LocalLockEventChange)
		{
			// The locks are checked now and again inside DoChange when the queued call runs, so a
			// lock set in between also drops it.
			if (sender == SerialPort_DataBits) SerialPort_DataBits.Dispatcher.BeginInvoke(new Action(() => DoChange(ChangeEvent.DataBits)));
			if (sender == SerialPort_StopBits) SerialPort_StopBits.Dispatcher.BeginInvoke(new Action(() => DoChange(ChangeEvent.StopBits)));
		}
	}

	/// <summary>
	/// Raises Baudrate only when the text differs from _Baudrate, so repeated events for the same
	/// text, or the setter's own write, produce no Change.
	/// </summary>
	void SerialPort_TextChanged(object sender, TextChangedEventArgs e)
	{
		if (sender == SerialPort_Baudrate)
		{
			var s = SerialPort_Baudrate.Text;
			if (s != _Baudrate)
			{
				_Baudrate = s;
				// Queued on the box's dispatcher, so Change handlers run after this text event has
				// finished.
				if (!LockEventChange && !LocalLockEventChange)
					SerialPort_Baudrate.Dispatcher.BeginInvoke(new Action(() => DoChange(ChangeEvent.Baudrate)));
			}
		}
	}

}
}
