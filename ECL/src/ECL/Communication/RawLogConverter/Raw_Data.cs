/*
 * Plain value types describing a decoded raw log: a header string and pages, each with a Unix
 * timestamp, sequence number and timed samples of words.
 */
using System;
using System.Collections.Generic;

namespace ECL.Communication.RawLogConverter
{
	public struct Raw_Data
	{
		public string header;
		public List<Page> pages;
	}

	public struct Page
	{
		public uint dwTimeStampUnix;
		public uint dwSequenceNo;
		public DateTime dateTime;
		public List<Sample> sample;
		public byte[] filler;
	}

	public struct Sample
	{
		public ushort wTimeOffset;
		public DateTime dateTime;
		public ushort[] wData;
	}
}
