/*
 * Tests how the three caller-ID readers parse numbers by calling their private methods through
 * reflection on hand-built message bytes. Each reader is constructed with a port name that is
 * never opened. The ND3 and CMOS tests first load the reader's private bufMessage list with the
 * same bytes, so methods that read the buffer see the message under test.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

using Ixririo.Lib.Cti;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The readers' parsing rules on message bytes built here: no device can feed them under Mono.
	/// </summary>
	public class CtiReaderTest
	{
		/// <summary>
		/// Reaches the readers' non-public members, whether static or instance.
		/// </summary>
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		// STX, nine bytes, the 20-byte number field, ETX
		static byte[] Nd3Message(string number)
		{
			// The field is right-padded to 20 characters, so any number of 20 characters or fewer
			// gives a 31-byte message.
			return Encoding.ASCII.GetBytes("\u0002123456789" + number.PadRight(20) + "\u0003");
		}

		/// <summary>
		/// The method is looked up on the runtime type, so one helper serves every reader class.
		/// </summary>
		static object Call(object reader, string method, params object[] args)
		{
			return reader.GetType().GetMethod(method, Private).Invoke(reader, args);
		}

		static void Fill(object reader, byte[] bytes)
		{
			// The list the reader holds is refilled in place rather than replaced.
			var bufMessage = (List<byte>)reader.GetType().GetField("bufMessage", Private).GetValue(reader);
			bufMessage.Clear();
			bufMessage.AddRange(bytes);
		}

		static void AssertNumberRules(Func<byte[], object> parse)
		{
			// Leading spaces around the digits are trimmed. The letters P, O, S, C and E map to
			// the no-notice, out-of-range, public and unknown markers, and an all-blank field
			// counts as unknown.
			Assert.Equal("0312345678", parse(Nd3Message("  0312345678")));
			Assert.Equal(Cti.NUMBER_NONOTICE, parse(Nd3Message("P")));
			Assert.Equal(Cti.NUMBER_OUTOFRANGE, parse(Nd3Message("O")));
			Assert.Equal(Cti.NUMBER_OUTOFRANGE, parse(Nd3Message("S")));
			Assert.Equal(Cti.NUMBER_PUBLIC, parse(Nd3Message("C")));
			Assert.Equal(Cti.NUMBER_UNKNOWN, parse(Nd3Message("E")));
			Assert.Equal(Cti.NUMBER_UNKNOWN, parse(Nd3Message("")));
		}

		[Fact]
		public void UsbReaderParsesNumberField()
		{
			var usb = new CtiPortReader("COM9", new Cti());
			AssertNumberRules(bytes => Call(usb, "ParseNumber", bytes));
		}

		[Fact]
		public void Nd3ReaderParsesWholeMessagesOnly()
		{
			var nd3 = new CtiPortReaderNd3("COM9", new Cti());
			Func<byte[], object> parse = bytes =>
			{
				Fill(nd3, bytes);
				return Call(nd3, "ParseNumber", bytes);
			};
			AssertNumberRules(parse);
			// A message without the padded 20-character field yields null instead of a number.
			Assert.Null(parse(Encoding.ASCII.GetBytes("\u00020312345678\u0003")));
		}

		[Fact]
		public void CmosReaderParsesCidAndWaitsForFskEnd()
		{
			var cmos = new CtiPortReaderCmos("COM9", new Cti());
			Func<string, object> parse = text => Call(cmos, "ParseNumber", Encoding.ASCII.GetBytes(text));
			Assert.Equal("0312345678", parse("[CID: 0312345678 :a:1][FSKEND]"));
			// Status letter e, or a number containing a hyphen, gives the no-notice marker, and
			// text with no CID block gives null.
			Assert.Equal(Cti.NUMBER_NONOTICE, parse("[CID:0312345678:e:1]"));
			Assert.Equal(Cti.NUMBER_NONOTICE, parse("[CID:03-1234:a:1]"));
			Assert.Null(parse("[FSK][FSKEND]"));

			// CheckFskEnd is true only when [FSKEND] comes after the CID block, as the two orders
			// here show.
			Fill(cmos, Encoding.ASCII.GetBytes("[CID:0312345678:a:1][FSKEND]"));
			Assert.True((bool)Call(cmos, "CheckFskEnd"));
			Fill(cmos, Encoding.ASCII.GetBytes("[FSKEND][CID:0312345678:a:1]"));
			Assert.False((bool)Call(cmos, "CheckFskEnd"));
		}
	}
}
