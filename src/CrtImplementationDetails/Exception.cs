/*
 * Defines exception types for module-load failures and a process-wide stack of cleanup handlers
 * run at unload. ModuleLoadExceptionHandlerException carries a nested exception besides the inner
 * one, serializes it under its own key and prints both in ToString. ModuleUninitializer is a
 * single stack created by its static constructor. AddHandler pushes handlers under a shared lock,
 * and on app domain unload or process exit every registered handler runs under that same lock,
 * newest first.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Runtime.Serialization;

namespace CrtImplementationDetails
{
	[Serializable]
	internal class Exception : System.Exception
	{
		protected Exception ( SerializationInfo info, StreamingContext context ) : base ( info , context ) { }
		public Exception ( string message, System.Exception innerException ) : base ( message, innerException ) { }
		public Exception ( string message ) : base ( message ) { }
	}

	[Serializable]
	internal class ModuleLoadException : System.Exception
	{
		public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

		protected ModuleLoadException ( SerializationInfo info , StreamingContext context ) : base ( info , context ) { }
		public ModuleLoadException ( string message , System.Exception innerException ) : base ( message , innerException ) { }
		public ModuleLoadException ( string message ) : base ( message ) { }
	}

	[Serializable]
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		/// <summary>
		/// Placeholders are, in order: type, message, primary (inner) exception text and nested
		/// exception text.
		/// </summary>
		private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
		protected ModuleLoadExceptionHandlerException ( SerializationInfo info , StreamingContext context ) : base ( info , context ) {
			// Reads back the nested exception that GetObjectData stored under this same key.
			NestedException = (System.Exception) info.GetValue ( "NestedException" , typeof ( System.Exception ) );
		}
		public ModuleLoadExceptionHandlerException ( string message , System.Exception innerException , System.Exception nestedException ) : base ( message , innerException ) { NestedException = nestedException; }

		public System.Exception NestedException {
			get { return m_NestedException; }
			set { m_NestedException = value; }
		}
		public override string ToString ()
		{
			// A null inner exception, nested exception or message becomes an empty string, so the
			// format always gets four non-null arguments.
			string primary = ( InnerException != null ) ? InnerException.ToString () : string.Empty;
			string nested = string.Empty;
			if ( NestedException != null ) {
				nested = NestedException.ToString ();
			}
			return string.Format ( formatString , GetType () , ( Message != null ? Message : string.Empty ) , ( primary != null ? primary : string.Empty ) , ( nested != null ? nested : string.Empty ) );
		}
		[System.Security.SecurityCritical]
		public override void GetObjectData ( SerializationInfo info , StreamingContext context )
		{
			base.GetObjectData ( info , context );
			// The key must match the one read in the serialization constructor.
			info.AddValue ( "NestedException" , NestedException , typeof ( System.Exception ) );
		}
		private System.Exception m_NestedException;
	}

	internal class ModuleUninitializer : System.Collections.Stack
	{
		[System.Security.SecuritySafeCritical]
		internal void AddHandler ( EventHandler handler )
		{
			bool locked = false;
			// Marks the following try as a constrained execution region, so its finally, which
			// releases the lock, is prepared ahead of time.
			System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions ();
			try {
				// This overload sets locked only once the lock is actually taken, so the finally
				// exits only a lock that is held.
				System.Threading.Monitor.Enter ( @lock , ref locked );
				// Prepares the handler ahead of time so that running it during unload does not
				// require preparing it then.
				System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate ( handler );
				Push ( handler );
			}
			finally {
				if ( locked ) {
					System.Threading.Monitor.Exit ( @lock );
				}
			}
		}

		[System.Security.SecurityCritical]
		static ModuleUninitializer ()
		{
			@lock = new object ();
			// Create a singleton ModuleUninitializer on first use
			_ModuleUninitializer = new ModuleUninitializer ();
		}

		[System.Security.SecuritySafeCritical]
		private ModuleUninitializer ()
		{
			EventHandler handler = new EventHandler(SingletonDomainUnload);
			// The constructor is private and called only from the static constructor, so each
			// event gets exactly one subscription.
			AppDomain.CurrentDomain.DomainUnload += handler;

			// ProcessExit is the same event handler as DomainUnload
			AppDomain.CurrentDomain.ProcessExit += handler;
		}

		[System.Runtime.ConstrainedExecution.PrePrepareMethod]
		[System.Security.SecurityCritical]
		private void SingletonDomainUnload ( object source , EventArgs arguments )
		{
			bool locked = false;
			System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions ();
			try {
				System.Threading.Monitor.Enter ( @lock , ref locked );
				System.Collections.IEnumerator enumerator = this.GetEnumerator ();
				try {
					// Stack enumeration yields the most recently pushed first, so handlers run in
					// reverse order of registration. A throwing handler stops the remaining ones,
					// but the finally blocks still dispose the enumerator and release the lock.
					while ( enumerator.MoveNext () ) {
						EventHandler handler = (EventHandler) enumerator.Current;
						handler.Invoke ( source , arguments );
					}
				}
				finally {
					IDisposable disposable = enumerator as IDisposable;
					if ( disposable != null ) {
						disposable.Dispose ();
					}
				}
			}
			finally {
				if ( locked ) {
					System.Threading.Monitor.Exit ( @lock );
				}
			}
		}

		private static object @lock;
		internal static ModuleUninitializer _ModuleUninitializer;
	}

	[Serializable]
	internal class OpenMPWithMultipleAppdomainsException : System.Exception
	{
		protected OpenMPWithMultipleAppdomainsException ( SerializationInfo info , StreamingContext context ) : base ( info , context ) { }
		public OpenMPWithMultipleAppdomainsException () : base () { }
	}
}
