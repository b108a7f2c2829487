using System;
using System.Runtime.InteropServices;
using AS.MfcHost;

/// <summary>
/// A native window handle; opaque to managed code.
/// </summary>
internal struct HWND__
{
}

/// <summary>
/// ViewFrameworkElement's native helper: the hosted application's module state and its view.
/// </summary>
internal unsafe struct CUnmanageHelper
{
	public AFX_MODULE_STATE* m_pModuleState;
	public HWND__* m_hView;
}

/// <summary>
/// ViewFrameworkElementEx's native helper; it holds a CUnmanageHelper, so that the Ex calls run
/// the same code.
/// </summary>
internal struct CUnmanageHelperEx
{
	public CUnmanageHelper m_Helper;
}

/// <summary>
/// The native calls of the elements: create a helper and its view, detach the view, give it focus,
/// offer it keyboard messages, and free the helper.
/// </summary>
internal static unsafe class UnmanageHelper
{
	internal static CUnmanageHelper* CreateUnmanageHelper ( AFX_MODULE_STATE* moduleState , IntPtr hwndParent , int templatePosition , string sourceDocument , int createWndCmd , int style )
	{
		CUnmanageHelper* helper = (CUnmanageHelper*) Marshal.AllocHGlobal ( sizeof ( CUnmanageHelper ) );
		CreateView ( helper , moduleState , hwndParent , templatePosition , sourceDocument , createWndCmd , style );
		return helper;
	}

	internal static CUnmanageHelperEx* CreateUnmanageHelperEx ( AFX_MODULE_STATE* moduleState , IntPtr hwndParent , int templatePosition , string sourceDocument , int createWndCmd , int style )
	{
		CUnmanageHelperEx* helper = (CUnmanageHelperEx*) Marshal.AllocHGlobal ( sizeof ( CUnmanageHelperEx ) );
		CreateView ( &helper->m_Helper , moduleState , hwndParent , templatePosition , sourceDocument , createWndCmd , style );
		return helper;
	}

	/// <summary>
	/// The adapter of the module state creates the view under the parent window.
	/// </summary>
	private static void CreateView ( CUnmanageHelper* helper , AFX_MODULE_STATE* moduleState , IntPtr hwndParent , int templatePosition , string sourceDocument , int createWndCmd , int style )
	{
		helper->m_pModuleState = moduleState;
		helper->m_hView = (HWND__*) MfcAppAdapter.GetMfcAppAdapter ( moduleState ).CreateView ( hwndParent , templatePosition , sourceDocument , createWndCmd , style );
	}

	/// <summary>
	/// Detaches the view: destroys its window and forgets it; true when a view was destroyed.
	/// </summary>
	internal static bool DetachView ( CUnmanageHelper* helper )
	{
		// An element that was never shown has no helper.
		if ( helper == null || helper->m_hView == null ) {
			return false;
		}
		bool destroyed = DestroyWindow ( (IntPtr) helper->m_hView );
		helper->m_hView = null;
		return destroyed;
	}

	internal static bool DetachViewEx ( CUnmanageHelperEx* helper )
	{
		return DetachView ( helper == null ? null : &helper->m_Helper );
	}

	internal static void FocusView ( CUnmanageHelper* helper )
	{
		SetFocus ( (IntPtr) helper->m_hView );
	}

	internal static void FocusViewEx ( CUnmanageHelperEx* helper )
	{
		FocusView ( &helper->m_Helper );
	}

	/// <summary>
	/// Offers a keyboard message to the application as an accelerator; false once the view is
	/// detached.
	/// </summary>
	internal static bool PreTranslateMessage ( CUnmanageHelper* helper , uint message , void* wParam )
	{
		if ( helper->m_hView == null ) {
			return false;
		}
		return MfcAppAdapter.GetMfcAppAdapter ( helper->m_pModuleState ).PreTranslateMessage ( (IntPtr) helper->m_hView , message , (IntPtr) wParam );
	}

	internal static bool PreTranslateMessageEx ( CUnmanageHelperEx* helper , uint message , void* wParam )
	{
		return PreTranslateMessage ( &helper->m_Helper , message , wParam );
	}

	/// <summary>
	/// Frees a helper; the size is that of a C++ sized delete and is not needed.
	/// </summary>
	internal static void Delete ( void* p , uint size )
	{
		Marshal.FreeHGlobal ( (IntPtr) p );
	}

	[DllImport ( "user32.dll" , SetLastError = true )]
	[return: MarshalAs ( UnmanagedType.Bool )]
	private static extern bool DestroyWindow ( IntPtr hWnd );

	[DllImport ( "user32.dll" , SetLastError = true )]
	private static extern IntPtr SetFocus ( IntPtr hWnd );
}
