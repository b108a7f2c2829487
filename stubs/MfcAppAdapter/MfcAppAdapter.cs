// Stand-in for the MFC application adapter: the Windows mixed-mode assembly that hosts a native
// MFC application for .NET, which can't be had here. It holds no MFC: one adapter per application,
// a plain Win32 child window as the view, and commands sent to that window. On Windows the real
// MfcAppAdapter assembly replaces it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Stands for a hosted application's MFC module state; opaque to managed code.
/// </summary>
public struct AFX_MODULE_STATE
{
}

namespace AS.MfcHost
{
	/// <summary>
	/// What a command-UI update sets on its target.
	/// </summary>
	public interface ICmdUITarget
	{
		bool Enabled { set; }
		string Text { set; }
		bool Checked { set; }
		bool RadioCheck { set; }
	}

	/// <summary>
	/// One hosted application: its module state, its view, and the routing of commands to the view.
	/// </summary>
	public unsafe class MfcAppAdapter
	{
		private MfcAppAdapter ( string mfcAssemblyName , string mfcRootNamespace )
		{
			m_MfcAssemblyName = mfcAssemblyName;
			m_MfcRootNamespace = mfcRootNamespace;
			// Allocated, so that the pointer stays the same while the adapter lives; it is never
			// freed, so that no later adapter gets the same pointer.
			m_ModuleState = (AFX_MODULE_STATE*) Marshal.AllocHGlobal ( sizeof ( AFX_MODULE_STATE ) );
		}

		/// <summary>
		/// The adapter of the named application; the first call for these names creates it.
		/// </summary>
		public static MfcAppAdapter GetMfcAppAdapter ( string mfcAssemblyName , string mfcRootNamespace )
		{
			lock ( s_Adapters ) {
				foreach ( MfcAppAdapter adapter in s_Adapters ) {
					if ( adapter.m_MfcAssemblyName == mfcAssemblyName && adapter.m_MfcRootNamespace == mfcRootNamespace ) {
						return adapter;
					}
				}
				MfcAppAdapter created = new MfcAppAdapter ( mfcAssemblyName , mfcRootNamespace );
				s_Adapters.Add ( created );
				return created;
			}
		}

		/// <summary>
		/// The adapter that owns the module state, or null.
		/// </summary>
		public static MfcAppAdapter GetMfcAppAdapter ( AFX_MODULE_STATE* moduleState )
		{
			lock ( s_Adapters ) {
				foreach ( MfcAppAdapter adapter in s_Adapters ) {
					if ( adapter.m_ModuleState == moduleState ) {
						return adapter;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Forgets the adapter that owns the module state; the next call by names creates a new one.
		/// </summary>
		public static void ClearMfcAppAdapter ( AFX_MODULE_STATE* moduleState )
		{
			lock ( s_Adapters ) {
				s_Adapters.Remove ( GetMfcAppAdapter ( moduleState ) );
			}
		}

		public AFX_MODULE_STATE* GetModuleState ()
		{
			return m_ModuleState;
		}

		/// <summary>
		/// Creates the view as a child window of hwndParent; the stand-in's view is a plain STATIC
		/// window with the document's name as its text.
		/// </summary>
		public IntPtr CreateView ( IntPtr hwndParent , int templatePosition , string sourceDocument , int createWndCmd , int style )
		{
			m_hView = CreateWindowEx ( 0 , "STATIC" , sourceDocument , style , 0 , 0 , 0 , 0 , hwndParent , IntPtr.Zero , IntPtr.Zero , IntPtr.Zero );
			return m_hView;
		}

		/// <summary>
		/// Routes the command to the view, as WM_COMMAND, while the view window exists.
		/// </summary>
		[return: MarshalAs ( UnmanagedType.U1 )]
		public bool OnCmdMsg ( int nID )
		{
			if ( !IsWindow ( m_hView ) ) {
				return false;
			}
			SendMessage ( m_hView , WM_COMMAND , (IntPtr) nID , IntPtr.Zero );
			return true;
		}

		/// <summary>
		/// Enables the target when OnCmdMsg would route the command now.
		/// </summary>
		[return: MarshalAs ( UnmanagedType.U1 )]
		public bool OnUpdateCmdMsg ( int nID , ICmdUITarget target )
		{
			bool enabled = IsWindow ( m_hView );
			target.Enabled = enabled;
			return enabled;
		}

		/// <summary>
		/// The stand-in has no accelerator table and takes no message.
		/// </summary>
		[return: MarshalAs ( UnmanagedType.U1 )]
		public bool PreTranslateMessage ( IntPtr hView , uint message , IntPtr wParam )
		{
			return false;
		}

		/// <summary>
		/// The stand-in has no idle work.
		/// </summary>
		public void OnIdle ( object sender , EventArgs e )
		{
		}

		private const uint WM_COMMAND = 0x0111;

		[DllImport ( "user32.dll" , CharSet = CharSet.Unicode , SetLastError = true )]
		private static extern IntPtr CreateWindowEx ( int exStyle , string className , string windowName , int style , int x , int y , int width , int height , IntPtr hwndParent , IntPtr hMenu , IntPtr hInstance , IntPtr param );

		[DllImport ( "user32.dll" )]
		[return: MarshalAs ( UnmanagedType.Bool )]
		private static extern bool IsWindow ( IntPtr hWnd );

		[DllImport ( "user32.dll" , CharSet = CharSet.Unicode )]
		private static extern IntPtr SendMessage ( IntPtr hWnd , uint message , IntPtr wParam , IntPtr lParam );

		private static readonly List<MfcAppAdapter> s_Adapters = new List<MfcAppAdapter> ();
		private readonly string m_MfcAssemblyName;
		private readonly string m_MfcRootNamespace;
		private readonly AFX_MODULE_STATE* m_ModuleState;
		private IntPtr m_hView;
	}
}
