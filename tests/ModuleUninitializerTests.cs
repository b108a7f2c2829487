using System;
using System.Collections.Generic;
using CrtImplementationDetails;
using Xunit;

namespace AS.MfcHost.Tests
{
	public class ModuleUninitializerTests
	{
		/// <summary>
		/// Lives in the test's domain and records the handlers that the other domain runs.
		/// </summary>
		public class Recorder : MarshalByRefObject
		{
			public readonly List<string> Calls = new List<string> ();

			public void Add ( string name )
			{
				Calls.Add ( name );
			}
		}

		/// <summary>
		/// Lives in the domain that is unloaded and adds its handlers to that domain's uninitializer.
		/// </summary>
		public class Installer : MarshalByRefObject
		{
			public void AddHandlers ( Recorder recorder )
			{
				ModuleUninitializer._ModuleUninitializer.AddHandler ( ( sender , e ) => recorder.Add ( "first" ) );
				ModuleUninitializer._ModuleUninitializer.AddHandler ( ( sender , e ) => recorder.Add ( "second" ) );
			}
		}

		[Fact]
		public void Handlers_run_when_their_domain_unloads_the_last_added_first ()
		{
			var recorder = new Recorder ();
			AppDomain domain = AppDomain.CreateDomain ( "unloaded" , null , AppDomain.CurrentDomain.SetupInformation );
			var installer = (Installer) domain.CreateInstanceAndUnwrap ( typeof ( Installer ).Assembly.FullName , typeof ( Installer ).FullName );
			installer.AddHandlers ( recorder );
			Assert.Empty ( recorder.Calls );

			AppDomain.Unload ( domain );

			Assert.Equal ( new [] { "second" , "first" } , recorder.Calls );
		}
	}
}
