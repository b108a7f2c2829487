/*
 * Hosts a native view window in WPF through HwndHost, using the extended helper type.
 * BuildWindowCore gets the adapter for the configured assembly and root namespace, creates the
 * helper with the configured template position, document and command, and returns the view handle
 * held inside the helper. Main-window closing, focus, accelerator translation and disposal all
 * share the helper pointer and the detached flag, so the view is detached at most once. Command
 * execution and CanExecute queries go to the adapter by ID.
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

	public class ViewFrameworkElementEx : HwndHost , IKeyboardInputSink
	{
		public static DependencyProperty ZoomProperty = DependencyProperty.Register ( "Zoom" , typeof ( double ) , typeof ( ViewFrameworkElementEx ) , new PropertyMetadata ( 0.0 ) );

		private void DisposeView ()
		{
			ReleaseView ();
		}
		/// <summary>
		/// Detaches the view unless closing already did, then deletes the extended helper and nulls
		/// the pointer. Only after that is any license disposed.
		/// </summary>
		private unsafe void ReleaseView ()
		{
			if ( !m_IsViewDetached ) {
				m_IsViewDetached = true;
				UnmanageHelper.DetachViewEx ( m_CUnmanageHelperEx );
			}
			UnmanageHelper.Delete ( m_CUnmanageHelperEx , 32u );
			this.m_CUnmanageHelperEx = null;
			if ( m_License != null ) {
				m_License.Dispose ();
			}
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Base disposal sits in a finally in both branches, so HwndHost still cleans up if
		/// releasing the view throws.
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

		/// <summary>
		/// The flag is set before detaching, so later focus events and ReleaseView skip the view.
		/// The adapter is cleared only when DetachViewEx returns true.
		/// </summary>
		private unsafe void MainWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (!this.m_IsViewDetached)
			{
				m_IsViewDetached = true;
				if (UnmanageHelper.DetachViewEx(m_CUnmanageHelperEx))
				{
					MfcAppAdapter.ClearMfcAppAdapter(m_MfcAppAdapter.GetModuleState());
				}
			}
			GC.KeepAlive(this);
		}

		private void OnIdle()
		{
			m_MfcAppAdapter.OnIdle(this, null);
		}

		/// <summary>
		/// Creates the view as a plain visible child window, and subscribes the main window's
		/// closing and the idle work.
		/// </summary>
		protected override unsafe HandleRef BuildWindowCore ( HandleRef hwndParent )
		{
			m_MfcAppAdapter = MfcAppAdapter.GetMfcAppAdapter ( MfcAssemblyName , MfcRootNamespace );
			m_MfcModuleState = m_MfcAppAdapter.GetModuleState ();
			// The style is always WS_CHILD | WS_VISIBLE, 0x50000000, whatever Focusable says, so
			// this view is never created disabled.
			m_CUnmanageHelperEx = UnmanageHelper.CreateUnmanageHelperEx ( m_MfcModuleState , hwndParent.Handle , TemplatePosition , SourceDocument , CreateWndCmd , 0x40000000 | 0x10000000 ); // WS_CHILD | WS_VISIBLE
			// The window handle comes from the plain helper embedded in the extended helper.
			m_hMfcViewWnd = m_CUnmanageHelperEx->m_Helper.m_hView;
			Application.Current.MainWindow.Closing += MainWindowClosing;
			ComponentDispatcher.ThreadIdle += ( sender , e ) => OnIdle ();
			return new HandleRef ( this , (IntPtr) m_hMfcViewWnd );
		}

		protected override void DestroyWindowCore ( HandleRef hwnd )
		{
		}

		/// <summary>
		/// Native focus and main-window activation happen only while the view is still attached.
		/// </summary>
		protected override unsafe void OnGotFocus ( RoutedEventArgs e )
		{
			if ( !m_IsViewDetached ) {
				UnmanageHelper.FocusViewEx ( m_CUnmanageHelperEx );
				Application.Current.MainWindow.Activate ();
			}
			base.OnGotFocus ( e );
			GC.KeepAlive ( this );
		}

		/// <summary>
		/// Passes only the message code and wParam to native pretranslation. A true result tells
		/// WPF the message was consumed.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public virtual unsafe bool TranslateAccelerator ( ref MSG msg , ModifierKeys modifiers )
		{
			var b = UnmanageHelper.PreTranslateMessageEx ( m_CUnmanageHelperEx , (uint) msg.message , msg.wParam.ToPointer () );
			GC.KeepAlive ( this );
			return b;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool OnCmdMsg ( int nID )
		{
			return this.m_MfcAppAdapter.OnCmdMsg ( nID );
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool OnUpdateCmdMsg ( int nID , CanExecuteRoutedEventArgs e )
		{
			// The adapter sets CanExecute through the wrapper's Enabled setter.
			return this.m_MfcAppAdapter.OnUpdateCmdMsg ( nID , new RoutedEventCmdUI ( e ) );
		}

		/// <summary>
		/// These settings are used only when BuildWindowCore runs, so they must be set before WPF
		/// builds the window.
		/// </summary>
		public int CreateWndCmd {
			get {
				return _CreateWndCmd;
			}
			set {
				_CreateWndCmd = value;
			}
		}

		public string SourceDocument {
			get {
				return _SourceDocument;
			}
			set {
				_SourceDocument = value;
			}
		}

		public int TemplatePosition {
			get {
				return _TemplatePosition;
			}
			set {
				_TemplatePosition = value;
			}
		}

		public string MfcAssemblyName {
			get {
				return _MfcAssemblyName;
			}
			set {
				_MfcAssemblyName = value;
			}
		}

		public string MfcRootNamespace {
			get {
				return _MfcRootNamespace;
			}
			set {
				_MfcRootNamespace = value;
			}
		}

		public double Zoom {
			get {
				return (double) ( GetValue ( ZoomProperty ) );
			}
			set {
				SetValue ( ZoomProperty , value );
			}
		}

		public bool AutoSize {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				return _AutoSize;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set {
				_AutoSize = value;
			}
		}

		private unsafe CUnmanageHelperEx* m_CUnmanageHelperEx;
		private unsafe AFX_MODULE_STATE* m_MfcModuleState;
		private MfcAppAdapter m_MfcAppAdapter;
		private unsafe HWND__* m_hMfcViewWnd;
		private double m_LastZoom;
		private bool m_IsRecoveredError;
		private bool m_IsViewDetached;
		string _SourceDocument;
		int		_CreateWndCmd;
		string	_MfcAssemblyName;
		string	_MfcRootNamespace;
		int		_TemplatePosition;
		bool _AutoSize;

		private License m_License;
	}
}
