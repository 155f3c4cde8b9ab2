/*
 * Parses the command line into a decoder name, optional CDecoderOptions and a trace path. It then
 * reads the trace through TraceReader.ReadBlock, decodes it with CDecoderISO7816_4 and prints each
 * event's node tree. The same decoded block is relabelled as SM protocol and decoded again by
 * SelectDecoder, whose events are printed the same way. Both decoders get the same name and
 * options, and each is initialised with Init before Decode is called.
 */
using System;
using System.IO;
using DecodeUtils;
using DecodeUtils.Enums;
using DecodeUtils.Events;

namespace DecoderISO7816_4.Example
{
	/// <summary>
	/// Does the analyzer's part: decodes a trace file with CDecoderISO7816_4, then with a high-level decoder, and prints the events.
	/// Usage: TRACE [--name NAME] [--hide TYPE] [--trigger TYPE [--before N] [--after N]]
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			string traceFile = null;
			var decoderName = "ISO 7816-4 C";
			CDecoderOptions options = null;
			for (var i = 0; i < args.Length; i++)
			{
				// Options are created on the first dashed argument other than --name, so a run
				// with only --name and a trace path leaves DecoderOptions null. Later options
				// reuse the same object.
				if (args[i].StartsWith("--") && args[i] != "--name")
					options = options ?? new CDecoderOptions();
				switch (args[i])
				{
					case "--name":
						decoderName = args[++i];
						break;
					case "--hide":
						// Hiding a type sets its FrameFilter entry to false.
						options.FrameFilter[args[++i]] = false;
						break;
					case "--trigger":
						options.ActivateTrigger = true;
						options.FrameTrigger = args[++i];
						break;
					case "--before":
						options.BeforeFrameTrigger = int.Parse(args[++i]);
						break;
					case "--after":
						options.AfterFrameTrigger = int.Parse(args[++i]);
						// Unlike --before, which only stores a count, --after also switches the
						// after-frame window on.
						options.ActivateAfterFrame = true;
						break;
					default:
						// Any unmatched argument is taken as the trace path, and a later one
						// replaces an earlier one.
						traceFile = args[i];
						break;
				}
			}
			if (traceFile == null)
			{
				Console.Error.WriteLine("Usage: TRACE [--name NAME] [--hide TYPE] [--trigger TYPE [--before N] [--after N]]");
				return 1;
			}

			var decoder = new CDecoderISO7816_4 { DecoderName = decoderName, DecoderOptions = options };
			decoder.Init();
			Console.WriteLine("Reader frames: " + string.Join(", ", decoder.GetReaderFrames()));
			Console.WriteLine("Card frames: " + string.Join(", ", decoder.GetCardFrames()));

			var decodedBlock = decoder.Decode(TraceReader.ReadBlock(File.ReadLines(traceFile)));
			foreach (CEvent evt in decodedBlock.EventList)
				Print(evt);

			//The secure-messaging stage hands the APDUs on to the high-level decoder
			foreach (var evt in decodedBlock.EventList)
				evt.EventProtocol = EProtocol.SM;
			// This decoder gets the same name and options object as the first one.
			var highLevelDecoder = new SelectDecoder { DecoderName = decoderName, DecoderOptions = options };
			highLevelDecoder.Init();
			Console.WriteLine();
			Console.WriteLine("High-level decoder:");
			foreach (CEvent evt in highLevelDecoder.Decode(decodedBlock).EventList)
				Print(evt);
			return 0;
		}

		private static void Print(CEvent evt)
		{
			Console.WriteLine();
			// The status line appears only for events that carry an error code.
			if (evt.Status != EErrorCode.NO_ERROR)
				Console.WriteLine("Status: " + evt.Status);
			Print(evt.ValueNode, 0);
		}

		private static void Print(CEventNode node, int depth)
		{
			// Indentation is two spaces per level, so a grandchild at depth 2 is printed after
			// four spaces.
			Console.WriteLine(new string(' ', 2 * depth) + node.Value);
			foreach (var child in node.Nodes)
				Print(child, depth + 1);
		}
	}
}
