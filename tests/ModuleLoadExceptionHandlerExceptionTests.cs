/*
 * Tests pin the text that ModuleLoadExceptionHandlerException.ToString builds from its message and
 * two inner exceptions, and check that a binary serialization round trip restores the nested
 * exception.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using CrtImplementationDetails;
using Xunit;

namespace AS.MfcHost.Tests
{
	public class ModuleLoadExceptionHandlerExceptionTests
	{
		[Fact]
		public void ToString_puts_the_primary_and_the_nested_exception_between_their_markers ()
		{
			var primary = new InvalidOperationException ( "primary" );
			var nested = new ArgumentException ( "nested" );

			// The expected text opens with a newline, then the type name and message; each
			// exception is written with its own ToString between its start and end markers, with
			// an empty line between the two blocks.
			Assert.Equal (
				"\nCrtImplementationDetails.ModuleLoadExceptionHandlerException: load failed\n" +
				"--- Start of primary exception ---\n" + primary + "\n--- End of primary exception ---\n\n" +
				"--- Start of nested exception ---\n" + nested + "\n--- End of nested exception ---\n" ,
				new ModuleLoadExceptionHandlerException ( "load failed" , primary , nested ).ToString () );

			// With both exceptions null, each block still appears, holding only an empty line.
			string withoutParts = new ModuleLoadExceptionHandlerException ( "load failed" , null , null ).ToString ();
			Assert.Contains ( "--- Start of primary exception ---\n\n--- End of primary exception ---" , withoutParts );
			Assert.Contains ( "--- Start of nested exception ---\n\n--- End of nested exception ---" , withoutParts );
		}

		[Fact]
		public void A_serialization_round_trip_keeps_the_nested_exception ()
		{
			var formatter = new BinaryFormatter ();
			var stream = new MemoryStream ();
			formatter.Serialize ( stream , new ModuleLoadExceptionHandlerException ( "load failed" , new InvalidOperationException ( "primary" ) , new ArgumentException ( "nested" ) ) );
			// Rewinds the stream, so that Deserialize reads from the first byte written.
			stream.Position = 0;

			var copy = (ModuleLoadExceptionHandlerException) formatter.Deserialize ( stream );

			Assert.IsType<ArgumentException> ( copy.NestedException );
			Assert.Equal ( "nested" , copy.NestedException.Message );
		}
	}
}
