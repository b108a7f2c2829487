/*
 * Hosts a native view window inside a WPF layout through HwndHost. BuildWindowCore gets the
 * adapter for the configured assembly and root namespace, then creates an unmanaged helper from
 * the other settings. It returns the helper's view window handle for WPF to place. The helper
 * pointer and the detached flag link main-window closing, focus, accelerator translation and
 * disposal, so the view is detached at most once. Command execution and CanExecute queries go to
 * the adapter by ID.
 */
namespace AS.MfcHost
{
	using System;
	using System.Security.Permissions;
	using System.ComponentModel;
	using System.Runtime.ExceptionServices;
	using System.Runtime.InteropServices;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Interop;

	public class ViewFrameworkElement : HwndHost , IKeyboardInputSink
	{
		public static DependencyProperty ZoomProperty = DependencyProperty.Register ( "Zoom" , typeof ( double ) , typeof ( ViewFrameworkElement ) , new PropertyMetadata ( 0.0 ) );

		/// <summary>
		/// Detaches the view the first time the main window starts closing. Setting the flag first
		/// stops ReleaseView and OnGotFocus from using the view afterwards. The adapter is cleared
		/// from its module state only when the detach call returns true.
		/// </summary>
		private unsafe void MainWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (!this.m_IsViewDetached)
			{
				m_IsViewDetached = true;

				if (UnmanageHelper.DetachView ( m_CUnmanageHelper ))
				{
					MfcAppAdapter.ClearMfcAppAdapter(m_MfcAppAdapter.GetModuleState());
				}
			}
			// Keeps this object reachable until the unmanaged call on its helper has returned.
			GC.KeepAlive(this);
		}

		private void OnIdle()
		{
			m_MfcAppAdapter.OnIdle(this, null);
		}

		/// <summary>
		/// Creates the view of the application that MfcAssemblyName and MfcRootNamespace name, and
		/// subscribes the main window's closing and the idle work.
		/// </summary>
		protected override unsafe HandleRef BuildWindowCore ( HandleRef hwndParent )
		{
			m_MfcAppAdapter = MfcAppAdapter.GetMfcAppAdapter ( MfcAssemblyName , MfcRootNamespace );
			m_MfcModuleState = m_MfcAppAdapter.GetModuleState ();
			m_CUnmanageHelper = UnmanageHelper.CreateUnmanageHelper ( m_MfcModuleState , hwndParent.Handle , TemplatePosition , SourceDocument , CreateWndCmd , DefaultClassStyle );
			m_hMfcViewWnd = m_CUnmanageHelper->m_hView;
			Application.Current.MainWindow.Closing += MainWindowClosing;
			ComponentDispatcher.ThreadIdle += ( sender , e ) => OnIdle ();
			return new HandleRef ( this , (IntPtr) m_hMfcViewWnd );
		}

		protected override void DestroyWindowCore ( HandleRef hwnd )
		{
		}
		protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// For these two window messages the element becomes the focused element of its WPF
			// focus scope, so WPF focus follows the native view. Every message still reaches the
			// base handler.
			if (msg == 0x0007|| msg== 0x0021)
			{
				var focusScope = FocusManager.GetFocusScope(this);
				if (focusScope != null)
				{
					FocusManager.SetFocusedElement(focusScope, this);
				}
			}
			return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
		}

		/// <summary>
		/// Style bits for creating the view: a visible child window, plus disabled when the element
		/// is not focusable. For example, Focusable false gives 0x40000000 | 0x10000000 |
		/// 0x08000000 = 0x58000000.
		/// </summary>
		protected virtual int DefaultClassStyle
		{
			get
			{
				int defaultClassStyle = 0x40000000 | 0x10000000; // WS_CHILD | WS_VISIBLE

				if (!this.Focusable)
				{
					defaultClassStyle |= 0x08000000; // WS_DISABLED
				}
				return defaultClassStyle;
			}
		}

		/// <summary>
		/// These settings are read only in BuildWindowCore, so changes made after WPF builds the
		/// window do not reach the view.
		/// </summary>
		public int CreateWndCmd
		{
			get
			{
				return _CreateWndCmd;
			}
			set
			{
				_CreateWndCmd = value;
			}
		}


		public string SourceDocument
		{
			get
			{
				return _SourceDocument;
			}
			set
			{
				_SourceDocument = value;
			}
		}
		
		public int TemplatePosition
		{
			get
			{
				return _TemplatePosition;
			}
			set
			{
				_TemplatePosition = value;
			}
		}


		public string MfcAssemblyName
		{
			get
			{
				return _MfcAssemblyName;
			}
			set
			{
				_MfcAssemblyName = value;
			}
		}


		public string MfcRootNamespace
		{
			get
			{
				return _MfcRootNamespace;
			}
			set
			{
				_MfcRootNamespace = value;
			}
		}
		public double Zoom
		{
			get
			{
				return (double)(GetValue ( ZoomProperty ));
			}
			set
			{
				SetValue ( ZoomProperty , value );
			}
		}
		public bool AutoSize
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return _AutoSize;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				_AutoSize = value;
			}
		}

		/// <summary>
		/// Only the message code and wParam go to the view's native pretranslation, and a true
		/// result tells WPF the message was handled. The modifiers are not used.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public virtual unsafe bool TranslateAccelerator(ref MSG msg, ModifierKeys modifiers)
        {
			var result = UnmanageHelper.PreTranslateMessage ( m_CUnmanageHelper , (uint) msg.message, msg.wParam.ToPointer());
			GC.KeepAlive(this);
			return result;
        }

		/// <summary>
		/// Moves native focus into the view and activates the main window only while the view is
		/// attached. Base handling runs either way.
		/// </summary>
		protected override unsafe void OnGotFocus (RoutedEventArgs e)
		{
			if (! this.m_IsViewDetached)
			{
				UnmanageHelper.FocusView ( m_CUnmanageHelper );
				Application.Current.MainWindow.Activate();
			}
			base.OnGotFocus(e);
			GC.KeepAlive(this);
		}
		[return: MarshalAs(UnmanagedType.U1)]
		public bool OnCmdMsg(int nID)
		{
			return this.m_MfcAppAdapter.OnCmdMsg(nID);
		}
		
		/// <summary>
		/// Wrapping e in RoutedEventCmdUI lets the adapter's update code set e.CanExecute through
		/// the Enabled setter.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool OnUpdateCmdMsg(int nID, CanExecuteRoutedEventArgs e)
		{
			return this.m_MfcAppAdapter.OnUpdateCmdMsg(nID, new RoutedEventCmdUI(e));
		}

		private unsafe CUnmanageHelper* m_CUnmanageHelper;
		private unsafe AFX_MODULE_STATE* m_MfcModuleState;
		private MfcAppAdapter m_MfcAppAdapter;
		private unsafe HWND__* m_hMfcViewWnd;
		private double m_LastZoom;
		private bool m_IsRecoveredError;
		private bool m_IsViewDetached;
		string _SourceDocument;
		int 	_CreateWndCmd;
		string	_MfcAssemblyName;
		string	_MfcRootNamespace;
		int		_TemplatePosition;
		bool _AutoSize;

		private License m_License;

		private void DisposeView ()
		{
			ReleaseView ();
		}
		/// <summary>
		/// Detaches the view if closing has not already done so, ignoring the result and leaving
		/// the adapter registered. It then deletes the helper, nulls the pointer and disposes any
		/// license.
		/// </summary>
		private unsafe void ReleaseView ()
		{
			if ( !m_IsViewDetached ) {
				m_IsViewDetached = true;
				UnmanageHelper.DetachView ( m_CUnmanageHelper );
			}
			UnmanageHelper.Delete ( m_CUnmanageHelper , 28u );
			this.m_CUnmanageHelper = null;
			if ( m_License != null ) {
				m_License.Dispose ();
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Both branches release the view and then run base disposal in a finally, so HwndHost
		/// cleanup still happens if the release throws. They differ only in the flag passed on.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				try
				{
					DisposeView();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				try
				{
					ReleaseView();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
	}
}
