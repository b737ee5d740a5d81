/*
 * Buffers packet records in memory and writes them to CSV on demand. Add and Write share one lock,
 * so an Add from another thread waits while Write overwrites CompleteList.csv.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Renrilin
{
	class PacketLogger
	{
		IList<PacketRecord> list;
		object listLock = new object();

		public PacketLogger()
		{
			list = new List<PacketRecord>();
		}

		public void Add(string a_Type, string a_Name, UInt16 a_SeqNum, string a_Note, int a_timeToSend)
		{
			PacketRecord pr = new PacketRecord();
			pr.Type = a_Type;
			pr.Name = a_Name;
			pr.Time = DateTime.Now;
			pr.SeqNumber = a_SeqNum;
			pr.Note = a_Note;
			pr.TimeToSend = a_timeToSend;

			lock (listLock)
			{
				list.Add(pr);
			}
		}

		public void Write()
		{
			lock (listLock)
			{
				using (System.IO.StreamWriter file = System.IO.File.CreateText("CompleteList.csv"))
				{
					int i = 0;
					foreach (var item in list)
					{
						i++;
						// Rows are numbered from 1, and only the millisecond part of Time (0–999)
						// is written.
						file.WriteLine(i + "," + item.Type + "," + item.Name + "," + item.SeqNumber + "," + item.Time.Millisecond + "," + item.TimeToSend + "," + item.Note);
					}
				}
			}
		}
	}
}
