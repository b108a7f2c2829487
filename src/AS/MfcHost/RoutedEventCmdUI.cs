/*
 * Wraps a WPF CanExecute event's arguments as an ICmdUITarget, so that an update handler's enabled
 * setting becomes the command's CanExecute answer.
 */
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

namespace AS.MfcHost
{
	public class RoutedEventCmdUI : ICmdUITarget
	{
		public RoutedEventCmdUI ( System.Windows.Input.CanExecuteRoutedEventArgs e )
		{
			m_CanExecuteRoutedEventArgs = e;
		}
		public virtual bool Enabled {
			[param: MarshalAs ( UnmanagedType.U1 )]
			set {
				m_CanExecuteRoutedEventArgs.CanExecute = value;
			}
		}
		/// <summary>
		/// Text, check and radio-check settings are accepted and dropped, because the CanExecute
		/// arguments have no place for them.
		/// </summary>
		public virtual string Text { set { } }
		public virtual bool Checked {
			[param: MarshalAs ( UnmanagedType.U1 )]
			set { }
		}
		public virtual bool RadioCheck {
			[param: MarshalAs ( UnmanagedType.U1 )]
			set { }
		}
		private System.Windows.Input.CanExecuteRoutedEventArgs m_CanExecuteRoutedEventArgs;
	}
}
