/*
 * Sends an email straight to the recipient domain's mail exchanger over SMTP on port 25. The mail
 * exchanger is found with a small DNS client that works over UDP. A lookup builds a standard
 * query, encodes it to DNS wire format and sends it first to servers read from the Windows
 * registry, then to a fixed fallback list. It follows authority referrals recursively and decodes
 * the answer, authority and additional sections of the reply. The static DnsServers list, rebuilt
 * on each lookup, and the static ID counter in DnsMessage are shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Net.Mail;

namespace TempReportCore.Communication
{
	public class DirectMail
	{
		/// <summary>
		/// Server list for the lookup in progress; every call to the string-array GetIPHostEntry
		/// clears and refills it.
		/// </summary>
		private static List<IPAddress> DnsServers = new List<IPAddress>();
		/// <summary>
		/// Fixed fallback servers, appended after the configured ones in each lookup; built once
		/// when the class is first used.
		/// </summary>
		private static List<IPAddress> RootDnsServers = GetRootDnsServers();

		/// <summary>
		/// SmtpClient that changes the client domain it announces to the server by writing
		/// SmtpClient's private clientDomain field through reflection.
		/// </summary>
		public class SmtpClientEx : SmtpClient
		{
			private void SetClient(string client)
			{
				// If the running framework has no such field, GetField returns null and the ?.
				// makes this a silent no-op, so the default client name stays.
				typeof(SmtpClient).GetField("clientDomain", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(this, client);
			}
			public SmtpClientEx()
				: base()
			{
			}
			public SmtpClientEx(string client)
				: base()
			{
				SetClient(client);
			}
			public SmtpClientEx(string host, string client)
				: base(host)
			{
				SetClient(client);
			}
			public SmtpClientEx(string host, int port, string client)
				: base(host, port)
			{
				SetClient(client);
			}
		}
		/// <summary>
		/// Tries each resolved mail exchanger address in order and returns true on the first that
		/// accepts the message. If every address fails, it rethrows the last exception. It returns
		/// false only when no address was resolved at all.
		/// </summary>
		public static bool Send(string from, string to, string subject, string body)
		{
			string mailServer = GetDomainName(from);
			var ips = GetMailExchangeServer(GetDomainName(to));
			Exception lastException = null;
			foreach (var ip in ips)
			{
				try
				{
					using (var client = new SmtpClientEx(ip.ToString(), 25, mailServer))
					{
						client.Send(from, to, subject, body);
						return true;
					}
				}
				catch (Exception ex)
				{
					lastException = ex;
				}
			}
			if (lastException != null)
			{
				throw lastException;
			}
			return false;
		}
		private static string GetDomainName(string emailAddress)
		{
			int index = emailAddress.IndexOf('@');
			if (index == -1)
			{
				throw new ArgumentException("Not a valid email address", "emailAddress");
			}
			if (emailAddress.IndexOf('<') > -1 && emailAddress.IndexOf('>') > -1)
			{
				return emailAddress.Substring(index + 1, emailAddress.IndexOf('>') - index - 1);
			}
			return emailAddress.Substring(index + 1);
		}

		/// <summary>
		/// Uses the mail hosts' A records from the additional section when there are any. Otherwise
		/// it asks the system resolver about the first MX host name only. A failed lookup gives an
		/// empty array, which makes Send return false.
		/// </summary>
		private static IPAddress[] GetMailExchangeServer(string domainName)
		{
			IPHostEntry ipHostEntry = GetIPHostEntryForMailExchange(domainName);
			if (ipHostEntry == null)
			{
				return new IPAddress[0];
			}
			if (ipHostEntry.AddressList.Length > 0)
			{
				return ipHostEntry.AddressList;
			}
			if (ipHostEntry.Aliases.Length > 0)
			{
				return Dns.GetHostAddresses(ipHostEntry.Aliases[0]);
			}
			return new IPAddress[0];
		}

		private static IPHostEntry GetIPHostEntryForMailExchange(string domainName)
		{
			return GetIPHostEntry(domainName, QueryType.MailExchange, FindDnsServers());
		}

		/// <summary>
		/// Fills the shared DnsServers list with the configured servers, then the fallback ones.
		/// IPAddress.Parse throws FormatException on a bad entry. It asks each server in turn and
		/// returns the first non-null entry, or null when all fail.
		/// </summary>
		public static IPHostEntry GetIPHostEntry(string domainName, QueryType queryType, string[] dnsServers)
		{
			if (string.IsNullOrEmpty(domainName))
			{
				throw new ArgumentException("Domain name is empty.", "domainName");
			}
			DnsServers.Clear();
			if (dnsServers != null)
			{
				foreach (var server in dnsServers)
				{
					DnsServers.Add(System.Net.IPAddress.Parse(server));
				}
			}
			DnsServers.AddRange(RootDnsServers);
			// Up to ten passes over the whole list, so a server that timed out or failed gets
			// further tries.
			for (int i = 0; i < 10; i++)
			{
				foreach (IPAddress dnsServer in DnsServers)
				{
					IPHostEntry ipHostEntry = GetIPHostEntry(domainName, queryType, dnsServer);
					if (ipHostEntry != null)
					{
						return ipHostEntry;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Sends one UDP datagram to port 53 over an IPv4 socket and waits for a single reply. A
		/// timeout or any socket exception yields null.
		/// </summary>
		private static byte[] QueryServer(byte[] query, IPAddress serverIP)
		{
			byte[] result = null;
			Socket tempSocket = null;
			try
			{
				var serverEP = new IPEndPoint(serverIP, 53);
				tempSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				EndPoint localEP = new IPEndPoint(IPAddress.Any, 0);
				tempSocket.Bind(localEP);
				tempSocket.Connect(serverEP);
				tempSocket.Send(query);

				// Poll takes microseconds, so 5000000 is a five-second wait.
				if (tempSocket.Poll(5000000, SelectMode.SelectRead))
				{
					// The reply buffer is 512 bytes; bytes past the received length stay zero, and
					// the decoder reads only as far as the header counts lead it.
					result = new byte[512];
					tempSocket.Receive(result);
				}
			}
			catch
			{
			}
			finally
			{
				tempSocket?.Close();
			}
			return result;
		}

		/// <summary>
		/// Collects A records in the answer section whose owner name equals domainName exactly
		/// (case-sensitive). Content holds the 4 raw bytes set by DecodeRecordContent, so each
		/// becomes an IPv4 address.
		/// </summary>
		private static IPAddress[] GetAddressList(string domainName, DnsMessage answer)
		{
			var list = new List<IPAddress>();
			foreach (DnsResource record in answer.Answers)
			{
				if (record.QueryType == QueryType.Address && record.Name == domainName)
				{
					var address = new IPAddress((byte[])record.Content);
					list.Add(address);
				}
			}

			return list.ToArray();
		}
		/// <summary>
		/// Sends one query to one server and reads the reply. Answers produce an entry. With no
		/// answers but some authority records, it asks each referred server the same question
		/// recursively. It returns null on no reply, an ID mismatch, a reply with neither section,
		/// or any exception while decoding or following referrals.
		/// </summary>
		public static IPHostEntry GetIPHostEntry(string domainName, QueryType queryType, IPAddress dnsServer)
		{
			var query = DnsMessage.StandardQuery();
			var q = new DnsQuery(domainName, queryType);
			query.Querys.Add(q);
			byte[] rawPackage = DnsMessageCoder.EncodeDnsMessage(query);

			try
			{
				byte[] result = QueryServer(rawPackage, dnsServer);
				if (result != null)
				{
					var resultMessage = DnsMessageCoder.DecodeDnsMessage(result);
					// A reply whose ID differs from the query's is ignored, so a stale or
					// unrelated datagram is not taken as the answer.
					if (resultMessage.ID == query.ID)
					{
						if (resultMessage.Answers.Count > 0)
						{
							var hostEntry = new IPHostEntry();
							hostEntry.HostName = domainName;
							if (queryType == QueryType.Address)
							{
								hostEntry.AddressList = GetAddressList(domainName, resultMessage);
							}
							else if (queryType == QueryType.MailExchange)
							{
								// For MX, Aliases holds the mail host names and AddressList only
								// the A records for those hosts from the additional section.
								hostEntry.Aliases = GetMailExchangeAliases(domainName, resultMessage);
								hostEntry.AddressList = GetAddressList(resultMessage, new List<string>(hostEntry.Aliases));
							}
							return hostEntry;
						}
						else if (resultMessage.AuthorityRecords.Count > 0)
						{
							// Each referral issues a fresh query with a new ID; recursion ends
							// when a server returns answers or a reply carries neither answers nor
							// authority records.
							IPAddress[] authorities = GetAuthorityServers(resultMessage);
							foreach (IPAddress authority in authorities)
							{
								IPHostEntry entry = GetIPHostEntry(domainName, queryType, authority);
								if (entry != null)
								{
									return entry;
								}
							}
						}
					}
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Host names from MX answers owned by domainName, kept in answer order; Preference is not
		/// used for sorting.
		/// </summary>
		private static string[] GetMailExchangeAliases(string domainName, DnsMessage answer)
		{
			var list = new List<string>();
			foreach (DnsResource record in answer.Answers)
			{
				if (record.QueryType == QueryType.MailExchange && record.Name == domainName)
				{
					var mxserver = (MailExchange)record.Content;
					list.Add(mxserver.HostName);
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// Gathers NS target names from the authority section. If the additional section has any
		/// records, only matching A records there are used, which can give an empty result.
		/// Otherwise each name goes to the system resolver, whose exceptions reach the caller's
		/// catch.
		/// </summary>
		private static IPAddress[] GetAuthorityServers(DnsMessage answer)
		{
			var names = new List<string>();

			foreach (DnsResource record in answer.AuthorityRecords)
			{
				if (record.QueryType == QueryType.NameServer)
				{
					string name = (string)record.Content;
					names.Add(name);

				}
			}

			if (answer.AdditionalRecords.Count > 0)
			{
				return GetAddressList(answer, names);
			}
			var list = new List<IPAddress>();
			foreach (var name in names)
			{
				list.AddRange(Dns.GetHostAddresses(name));
			}
			return list.ToArray();
		}

		/// <summary>
		/// A records from the additional section whose owner name is in the given list; used both
		/// for mail host and name server addresses.
		/// </summary>
		private static IPAddress[] GetAddressList(DnsMessage answer, List<string> authorities)
		{
			var list = new List<IPAddress>();
			foreach (DnsResource record in answer.AdditionalRecords)
			{
				if (record.QueryType == QueryType.Address)
				{
					if (authorities.Contains(record.Name))
					{
						var address = new IPAddress((byte[])record.Content);
						list.Add(address);
					}
				}
			}
			return list.ToArray();
		}


		/// <summary>
		/// Plain A-record lookup using the registry servers followed by the fallback list.
		/// </summary>
		public static IPHostEntry GetIPHostEntry(string domainName)
		{
			return GetIPHostEntry(domainName, QueryType.Address, FindDnsServers());
		}

		/// <summary>
		/// Fixed list of six literal addresses, used as the fallback servers.
		/// </summary>
		private static List<IPAddress> GetRootDnsServers()
		{
			return new List<IPAddress>
			{
				System.Net.IPAddress.Parse("128.8.10.90"),
				System.Net.IPAddress.Parse("192.203.230.10"),

				System.Net.IPAddress.Parse("192.36.148.17"),
				System.Net.IPAddress.Parse("192.58.128.30"),
				System.Net.IPAddress.Parse("193.0.14.129"),
				System.Net.IPAddress.Parse("202.12.27.33")
			};
		}
		/// <summary>
		/// Reads the Windows registry value NameServer under the Tcpip Parameters key and splits it
		/// on spaces and commas. It returns null when the key or value is missing or empty; the
		/// lookup then queries only the fallback servers.
		/// </summary>
		private static string[] FindDnsServers()
		{
			var parameterRegKey = Microsoft.Win32.Registry.LocalMachine;
			const string keyName = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
			var regValues = parameterRegKey.OpenSubKey(keyName);
			if (regValues == null)
			{
				return null;
			}
			var servers = (string)regValues.GetValue("NameServer");
			regValues.Close();
			parameterRegKey.Close();
			if (string.IsNullOrEmpty(servers))
			{
				return null;
			}
			return servers.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// One question entry: name, record type and class, with class Internet unless given.
		/// </summary>
		public class DnsQuery
		{
			public DnsQuery(string domainName, QueryType qtype)
			{
				DomainName = domainName;
				QueryType = qtype;
				QueryClass = QueryClass.Internet;
			}

			public DnsQuery(string domainName, QueryType qtype, QueryClass qclass)
			{
				DomainName = domainName;
				QueryType = qtype;
				QueryClass = qclass;
			}

			public string DomainName;
			public QueryType QueryType;
			public QueryClass QueryClass;
		}
		public enum QueryType
		{
			Address = 1,
			NameServer = 2,
			CanonicalName = 5,
			StartOfAuthorityZone = 6,
			WellKnownService = 11,
			Pointer = 12,
			HostInfo = 13,
			MailInfo = 14,
			MailExchange = 15,
			Text = 16,
			UnKnown = 9999
		}
		public enum QueryClass
		{
			Internet = 1,
			Chaos = 3,
			Hesiod = 4
		}
		/// <summary>
		/// In-memory DNS message: header fields plus the question, answer, authority and additional
		/// sections.
		/// </summary>
		public class DnsMessage
		{
			public DnsMessage()
			{
			}
			/// <summary>
			/// Shared counter for message IDs, starting at 100.
			/// </summary>
			private static ushort m_ID = 100;
			public ushort ID;
			public MessageType Type;
			public QueryKind QueryKind;
			public bool IsAuthoritativeAnswer;
			public bool IsTruncated;
			public bool IsRecursionDesired;
			public bool IsRecursionAvailable;
			public ResponseCode ResponseCode;
			public List<DnsQuery> Querys = new List<DnsQuery>();
			public List<DnsResource> Answers = new List<DnsResource>();
			public List<DnsResource> AuthorityRecords = new List<DnsResource>();
			public List<DnsResource> AdditionalRecords = new List<DnsResource>();

			/// <summary>
			/// Returns the counter, then increments it; once it reaches 65535 it resets to 100, so
			/// IDs run 100 to 65534 and repeat.
			/// </summary>
			internal static ushort GenerateID()
			{
				if (m_ID >= 65535)
				{
					m_ID = 100;
				}
				return m_ID++;
			}

			/// <summary>
			/// Leaves IsRecursionDesired false, so the encoded flags word of such a query is 0.
			/// </summary>
			public static DnsMessage StandardQuery()
			{
				return new DnsMessage
				{
					ID = DnsMessage.GenerateID(),
					Type = MessageType.Query,
					QueryKind = QueryKind.StandardQuery
				};
			}

			public static DnsMessage InverseQuery()
			{
				return new DnsMessage
				{
					ID = DnsMessage.GenerateID(),
					Type = MessageType.Query,
					QueryKind = QueryKind.InverseQuery
				};
			}
		}
		public enum MessageType
		{
			Query = 0,
			Response = 1
		}
		public enum QueryKind
		{
			StandardQuery = 0,
			InverseQuery = 1,
			ServerStatus = 2
		}
		public enum ResponseCode
		{
			NoError = 0,
			FormatError = 1,
			ServerFailure = 2,
			NameError = 3,
			NotImplemented = 4,
			Refused = 5
		}
		public class DnsResource
		{
			public string Name;
			public QueryType QueryType;
			public QueryClass QueryClass;
			public int TimeToLive;
			public ushort DataLength;
			public byte[] Data;
			public object Content;
		}
		public class MailExchange
		{
			public ushort Preference;
			public string HostName;
		}
		/// <summary>
		/// Converts DnsMessage to and from DNS wire format: big-endian integers, names as
		/// length-prefixed labels.
		/// </summary>
		internal class DnsMessageCoder
		{
			/// <summary>
			/// Writes the 12-byte header, then questions, answers, authority and additional records
			/// in that order; names are never compressed.
			/// </summary>
			public static byte[] EncodeDnsMessage(DnsMessage message)
			{
				var serialized = new System.IO.MemoryStream(512);
				var writer = new System.IO.BinaryWriter(serialized);
				byte[] header = EncodeHeader(message);
				writer.Write(header);
				foreach (DnsQuery query in message.Querys)
				{
					writer.Write(EncodeDnsQuery(query));
				}
				foreach (DnsResource record in message.Answers)
				{
					writer.Write(EncodeDnsResource(record));
				}
				foreach (DnsResource record in message.AuthorityRecords)
				{
					writer.Write(EncodeDnsResource(record));
				}
				foreach (DnsResource record in message.AdditionalRecords)
				{
					writer.Write(EncodeDnsResource(record));
				}
				return serialized.ToArray();
			}

			/// <summary>
			/// Flags word: response code in bits 0-3, RA 128, RD 256, TC 512, AA 1024, QueryKind
			/// shifted to bits 11-14, and 32768 for a response. A standard query with RD set gives
			/// 256 (0x0100). The four section counts follow.
			/// </summary>
			public static byte[] EncodeHeader(DnsMessage message)
			{
				var header = new System.IO.MemoryStream(12);
				var writer = new System.IO.BinaryWriter(header);
				WriteUInt16BE(writer, message.ID);
				int FLAGS = (int)message.ResponseCode;
				if (message.IsRecursionAvailable) FLAGS |= 128;
				if (message.IsRecursionDesired) FLAGS |= 256;
				if (message.IsTruncated) FLAGS |= 512;
				if (message.IsAuthoritativeAnswer) FLAGS |= 1024;
				FLAGS |= ((int)message.QueryKind << 11);
				if (message.Type == MessageType.Response) FLAGS |= 32768;
				WriteUInt16BE(writer, (ushort)FLAGS);
				WriteUInt16BE(writer, (ushort)message.Querys.Count);
				WriteUInt16BE(writer, (ushort)message.Answers.Count);
				WriteUInt16BE(writer, (ushort)message.AuthorityRecords.Count);
				WriteUInt16BE(writer, (ushort)message.AdditionalRecords.Count);
				return header.ToArray();
			}

			/// <summary>
			/// "mail.example.com" becomes 4 "mail" 7 "example" 3 "com" 0, then type and class as
			/// two big-endian 16-bit values.
			/// </summary>
			public static byte[] EncodeDnsQuery(DnsQuery query)
			{
				var question = new System.IO.MemoryStream(256);
				var writer = new System.IO.BinaryWriter(question);
				foreach (string label in query.DomainName.Split('.'))
				{
					writer.Write((byte)label.Length);
					writer.Write(System.Text.ASCIIEncoding.ASCII.GetBytes(label));
				}
				writer.Write((byte)0);
				WriteUInt16BE(writer, (ushort)query.QueryType);
				WriteUInt16BE(writer, (ushort)query.QueryClass);
				return question.ToArray();
			}

			/// <summary>
			/// Encodes the name the same way, then type, class, TTL and DataLength, then Data as
			/// is; DataLength is written as stored, not computed from Data.
			/// </summary>
			public static byte[] EncodeDnsResource(DnsResource record)
			{
				var rr = new System.IO.MemoryStream(256);
				var writer = new System.IO.BinaryWriter(rr);
				foreach (string label in record.Name.Split('.'))
				{
					writer.Write((byte)label.Length);
					writer.Write(System.Text.ASCIIEncoding.ASCII.GetBytes(label));
				}
				writer.Write((byte)0);
				WriteUInt16BE(writer, (ushort)record.QueryType);
				WriteUInt16BE(writer, (ushort)record.QueryClass);
				WriteInt32BE(writer, record.TimeToLive);
				WriteUInt16BE(writer, record.DataLength);
				writer.Write(record.Data);
				return rr.ToArray();
			}

			/// <summary>
			/// Reads the ID from bytes 0-1, QR from the top bit of byte 2, the opcode from bits 3-6
			/// of byte 2 and the response code from the low 4 bits of byte 3. For byte 2 = 0x81, QR
			/// is 1 and the opcode is (129 &gt;&gt; 3) &amp; 15 = 0. AA, TC, RD and RA are not
			/// decoded. Reading past the buffer throws EndOfStreamException.
			/// </summary>
			public static DnsMessage DecodeDnsMessage(byte[] msgData)
			{
				var message = new DnsMessage();
				message.ID = (ushort)(msgData[0] << 8 | msgData[1]);
				message.Type = ((msgData[2] >> 7) == 0 ? MessageType.Query : MessageType.Response);
				message.QueryKind = (QueryKind)((msgData[2] >> 3) & 15);
				message.ResponseCode = (ResponseCode)(msgData[3] & 15);
				// The stream covers the whole message, so compression pointer offsets count from
				// its first byte.
				var header = new System.IO.MemoryStream(msgData);
				header.Position = 4;
				var reader = new System.IO.BinaryReader(header);
				int qdCount = ReadUInt16BE(reader);
				int anCount = ReadUInt16BE(reader);
				int nsCount = ReadUInt16BE(reader);
				int arCount = ReadUInt16BE(reader);

				for (int i = 0; i < qdCount; i++)
				{
					message.Querys.Add(ReadDnsQuery(reader));
				}
				for (int i = 0; i < anCount; i++)
				{
					message.Answers.Add(ReadResourceRecord(reader));
				}
				for (int i = 0; i < nsCount; i++)
				{
					message.AuthorityRecords.Add(ReadResourceRecord(reader));
				}
				for (int i = 0; i < arCount; i++)
				{
					message.AdditionalRecords.Add(ReadResourceRecord(reader));
				}
				return message;
			}

			public static DnsQuery ReadDnsQuery(System.IO.BinaryReader reader)
			{
				string domainName = ReadDomainName(reader);
				var qType = (QueryType)DirectMail.DnsMessageCoder.ReadUInt16BE(reader);
				var@class = (QueryClass)DirectMail.DnsMessageCoder.ReadUInt16BE(reader);
				return new DnsQuery(domainName, qType, @class);
			}
			/// <summary>
			/// After decoding the content, the stream must sit exactly DataLength bytes past its
			/// start; otherwise it throws, which the lookup's catch turns into null.
			/// </summary>
			public static DnsResource ReadResourceRecord(System.IO.BinaryReader reader)
			{
				var prr = new DnsResource();
				prr.Name = ReadDomainName(reader);
				prr.QueryType = (QueryType)ReadUInt16BE(reader);
				prr.QueryClass = (QueryClass)ReadUInt16BE(reader);
				prr.TimeToLive = ReadInt32BE(reader);
				prr.DataLength = ReadUInt16BE(reader);
				long postion = reader.BaseStream.Position;
				DecodeRecordContent(prr, reader);
				if (reader.BaseStream.Position != postion + prr.DataLength)
				{
					throw new Exception("Error in decoding content of ResourceRecord");
				}
				return prr;
			}
			/// <summary>
			/// A gives 4 raw bytes in Content, NS and CNAME a name string, MX a MailExchange. Any
			/// other type keeps raw bytes in Data and leaves Content null.
			/// </summary>
			private static void DecodeRecordContent(DnsResource record, System.IO.BinaryReader reader)
			{
				switch (record.QueryType)
				{
					case QueryType.Address:
						record.Content = reader.ReadBytes(4);
						break;
					case QueryType.NameServer:
					case QueryType.CanonicalName:
						record.Content = ReadDomainName(reader);
						break;
					case QueryType.MailExchange:
						record.Content = ReadMailExchange(reader);
						break;
					default:
						record.Data = reader.ReadBytes(record.DataLength);
						break;
				}
			}
			private static MailExchange ReadMailExchange(System.IO.BinaryReader reader)
			{
				return new MailExchange
				{
					Preference = ReadUInt16BE(reader),
					HostName = ReadDomainName(reader)
				};
			}
			/// <summary>
			/// Reads labels until a zero byte, joining lengths 1-63 with dots. A byte with both top
			/// bits set is a compression pointer: its low 6 bits and the next byte form an offset,
			/// so C0 0C points to offset 12. The name then ends with the name found there.
			/// </summary>
			private static string ReadDomainName(System.IO.BinaryReader reader)
			{
				var sb = new System.Text.StringBuilder();
				byte cb = reader.ReadByte();
				while (cb > 0)
				{
					if (cb <= 63)
					{
						byte[] buffer = reader.ReadBytes(cb);
						string chunk = System.Text.Encoding.ASCII.GetString(buffer);
						sb.Append(chunk);
					}
					else if ((cb & 192) == 192)
					{
						byte lb = reader.ReadByte();
						int offset = ((cb & 63) << 8) | lb;
						sb.Append(ReadPointedDomainName(reader, offset));
						// A pointer always ends the name; both pointer bytes are consumed, so the
						// stream sits just after this name.
						break;
					}
					cb = reader.ReadByte();
					if (cb > 0)
					{
						sb.Append('.');
					}
				}
				return sb.ToString();
			}

			/// <summary>
			/// Saves the stream position, reads the name at the offset and restores the position;
			/// nested pointers are followed through ReadDomainName's own recursion.
			/// </summary>
			private static string ReadPointedDomainName(System.IO.BinaryReader reader, int offset)
			{
				long originPosition = reader.BaseStream.Position;
				reader.BaseStream.Position = offset;
				string domainName = ReadDomainName(reader);
				reader.BaseStream.Position = originPosition;
				return domainName;
			}

			/// <summary>
			/// BitConverter uses machine byte order; on a little-endian host 0x1234 gives {0x34,
			/// 0x12}, so writing data[1] then data[0] emits 12 34.
			/// </summary>
			private static void WriteUInt16BE(System.IO.BinaryWriter writer, ushort value)
			{
				byte[] data = BitConverter.GetBytes(value);
				writer.Write(data[1]);
				writer.Write(data[0]);
			}
			private static void WriteInt32BE(System.IO.BinaryWriter writer, int value)
			{
				byte[] data = BitConverter.GetBytes(value);
				writer.Write(data[3]);
				writer.Write(data[2]);
				writer.Write(data[1]);
				writer.Write(data[0]);
			}

			

			/// <summary>
			/// First byte read is the high byte: 01 02 gives 258.
			/// </summary>
			private static ushort ReadUInt16BE(System.IO.BinaryReader reader)
			{
				byte lb = reader.ReadByte();
				byte rb = reader.ReadByte();
				return (ushort)(lb << 8 | rb);
			}
			/// <summary>
			/// Big-endian int; a first byte of 0x80 or more gives a negative value.
			/// </summary>
			private static int ReadInt32BE(System.IO.BinaryReader reader)
			{
				byte b1 = reader.ReadByte();
				byte b2 = reader.ReadByte();
				byte b3 = reader.ReadByte();
				byte b4 = reader.ReadByte();
				return b1 << 24 | b2 << 16 | b3 << 8 | b4;
			}
		}
	}
}
