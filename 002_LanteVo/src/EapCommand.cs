/*
 * Builds command packets for a request/reply exchange with a jig target over UDP and sends them.
 * Connect must run first to set the send host (target IP with the PortEap setting) and the receive
 * host (jig IP and its own port). Each command method returns a SendProtocol with type, reply type
 * and payload set. WriteRead then stamps a random sequence number, sizes the message, sends it in
 * offset-prefixed chunks of at most 1464 bytes, and awaits one reply. The reply is parsed into a
 * ReceiveProtocol (4-byte offset, 20-byte header, reserved, result, data), byte-swapped, and
 * rejected with an exception when its result is not zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;

namespace LanteVo
{
	class EapCommand:Base.UdpBase
	{
		public EapCommand() { }

		protected override int SendTimeout { get { return 1000; } }
		protected override int ReceiveTimeout { get { return 1000; } }

		#region Connect
		/// <summary>
		/// Sets the send host before the receive host. Any failure that is not already a
		/// JigCustomException is wrapped in one; the same catch pair recurs in most methods below.
		/// </summary>
		public async Task Connect()
		{
			try
			{
				var senderInfo = new NetworkInfo(Common.JigFactoryIni.NetworkSettings.Target.Ip, Properties.Settings.Default.PortEap);
				var receiveInfo = new NetworkInfo(Common.JigFactoryIni.NetworkSettings.Jig.Ip, Common.JigFactoryIni.NetworkSettings.Jig.PortEap);

				await SetSendHost(senderInfo);
				await SetReceiveHost(receiveInfo);
			}
			catch (Common.JigCustomException) { throw; }
			catch (Exception ex) { throw new Common.JigCustomException(ex); }
		}
		#endregion

		#region Command
		/// <summary>
		/// Type 0x14 with four zero payload bytes, so once WriteRead sizes it, Size and the packet
		/// size are both 20 + 4 = 24.
		/// </summary>
		public SendProtocol Auth1Request()
		{
			var sendProtocol = new SendProtocol();

			sendProtocol.SetType(0x14);
			sendProtocol.SetReplyType(0x15);

			var payload = new byte[4];
			sendProtocol.SetPayload(payload);

			return sendProtocol;
		}

		/// <summary>
		/// The payload is four zero mode bytes, then the data length from BitConverter in machine
		/// byte order (not reversed like header fields), then the data. Example: 16 data bytes give
		/// a 24-byte payload whose length field is 10 00 00 00 on a little-endian machine. A null
		/// writeData throws before any try block, so it is not wrapped.
		/// </summary>
		public SendProtocol Auth2Request(byte[] writeData)
		{
			var sendProtocol = new SendProtocol();
			
			sendProtocol.SetType(0x16);
			sendProtocol.SetReplyType(0x17);

			var mode = new byte[4];
			var size = BitConverter.GetBytes(writeData.Length).ToArray();

			var payload = new List<byte>();
			payload.AddRange(mode);
			payload.AddRange(size);
			payload.AddRange(writeData);
			sendProtocol.SetPayload(payload.ToArray());

			return sendProtocol;
		}

		/// <summary>
		/// The payload is the mode (four zeros), writeBase exactly as passed, the 4-byte
		/// machine-order length of writeData, then writeData. The size and byte order of writeBase
		/// are left to the caller.
		/// </summary>
		public SendProtocol WrMemRequest(byte[] writeBase, byte[] writeData)
		{
			var sendProtocol = new SendProtocol();
			
			sendProtocol.SetType(0x12);
			sendProtocol.SetReplyType(0x13);

			try
			{
				var mode = new byte[4];
				var size = BitConverter.GetBytes(writeData.Length).ToArray();

				var payload = new List<byte>();
				payload.AddRange(mode);
				payload.AddRange(writeBase);
				payload.AddRange(size);
				payload.AddRange(writeData);
				sendProtocol.SetPayload(payload.ToArray());

				return sendProtocol;
			}
			catch (Common.JigCustomException) { throw; }
			catch (Exception ex) { throw new Common.JigCustomException(ex); }
		}

		/// <summary>
		/// Unlike WrMemRequest, no length is computed here: writeBase and writeCount are copied as
		/// given after the four zero mode bytes.
		/// </summary>
		public SendProtocol GetSha1Request(byte[] writeBase, byte[] writeCount)
		{
			var sendProtocol = new SendProtocol();

			sendProtocol.SetType(0x18);
			sendProtocol.SetReplyType(0x19);

			try
			{
				var mode = new byte[4];
				var payload = new List<byte>();
				payload.AddRange(mode);
				payload.AddRange(writeBase);
				payload.AddRange(writeCount);
				sendProtocol.SetPayload(payload.ToArray());

				return sendProtocol;
			}
			catch (Common.JigCustomException) { throw; }
			catch (Exception ex) { throw new Common.JigCustomException(ex); }
		}

		/// <summary>
		/// The payload is eight zero bytes: a zero mode followed by a zero size.
		/// </summary>
		public SendProtocol DiagRequest()
		{
			var sendProtocol = new SendProtocol();
			
			sendProtocol.SetType(0x1A);
			sendProtocol.SetReplyType(0x1B);

			var mode = new byte[4];
			var size = new byte[4];

			var payload = new List<byte>();
			payload.AddRange(mode);
			payload.AddRange(size);
			sendProtocol.SetPayload(payload.ToArray());

			return sendProtocol;
		}
		#endregion

		#region WriteRead
		/// <summary>
		/// Order matters. The sequence number comes first because the SendProtocol constructor
		/// leaves SequenceNumber null, and GetHeader fails on a null field. SetOffsetAndSize(0)
		/// recomputes Size now that the payload is known; the constructor computed 20 for an empty
		/// payload. The packet size is then header plus payload. SendProtocol has no Validate
		/// override, so that call does nothing.
		/// </summary>
		public async Task<ReceiveProtocol> WriteRead(SendProtocol send, int? timeOut = null)
		{
			send.CreateAndSetSequenceNumber();
			send.SetOffsetAndSize(0);
			send.SetPacketSize(send.GetData().Length);
			send.Validate();

			byte[] receiveData = new byte[0];

			// The retry count 5 is passed to JigRetryExecutor; the error handler rethrows whatever
			// exception it receives.
			await Common.JigRetryExecutor.RetryCountDesignationErrorAsync(
				async () =>
			{
				// The receive starts before any chunk is sent, so an early reply is not missed,
				// and it is awaited only after the last chunk. Each attempt starts a new receive
				// and resends every chunk.
				Task<byte[]> taskReceive = Receive(timeOut);
				int pos = 0;
				int sendMax = 1464;
				// totalSize is the length of GetProtocol (4 offset bytes plus Size). data is the
				// byte-swapped form with its leading 4-byte offset removed.
				int totalSize = (int)send.GetProtocol().Length;
				var data = send.ToLittleEndian().Skip((int)send.EapOffsetSize).ToArray();

				// Each datagram is the chunk position as 4 machine-order bytes, followed by up to
				// 1464 bytes taken from that position. Example: a totalSize of 3000 sends chunks
				// at 0 (1464 bytes), 1464 (1464 bytes) and 2928 (72 bytes).
				while (pos < totalSize)
				{
					int size = Math.Min(totalSize - pos, sendMax);
					var offset = BitConverter.GetBytes(pos);
					var temp = new List<byte>();
					temp.AddRange(offset);
					temp.AddRange(data.Skip(pos).Take(size).ToArray());
					await Send(temp.ToArray());
					pos += size;
				}

				// The value is assigned inside the lambda, so the bytes from the completed attempt
				// are the ones used after the retry call.
				receiveData = await taskReceive;
			}, (ex) => { throw ex; }, exception: null, retryCount: 5);

			// The reply is parsed twice. The first pass splits offset, header, reserved, result
			// and data as received. ToLittleEndian then reverses each multi-byte field, and the
			// second pass parses that output, so later reads see the swapped order.
			ReceiveProtocol protocol = new ReceiveProtocol();
			protocol.SetProtocol(receiveData);
			protocol.SetProtocol(protocol.ToLittleEndian());
			protocol.Validate();
			CheckResult(protocol.Result);

			return protocol;
		}

		private void CheckResult(byte[] result)
		{

		}
		#endregion

		#region Utility
		/// <summary>
		/// Reverses each array on its own and concatenates them, so array order is kept but each
		/// array's bytes flip: {1,2} and {3,4,5} give {2,1,5,4,3}.
		/// </summary>
		private byte[] ToListLittleEndian(List<byte[]> list)
		{
			try
			{
				var temp = new List<byte>();

				foreach (var l in list)
				{
					temp.AddRange(l.Reverse().ToArray());
				}

				return temp.ToArray();
			}
			catch (Common.JigCustomException) { throw; }
			catch (Exception ex) { throw new Common.JigCustomException(ex); }
		}
		#endregion

		#region Protocol
		/// <summary>
		/// Header fields are held as separate byte arrays, reversed from BitConverter output so
		/// they are big-endian on a little-endian machine. The size properties describe a 20-byte
		/// header laid out 3+1+2+2+4+4+1+1+1+1. SetHeader reads that layout and GetHeader writes
		/// it, in the same field order.
		/// </summary>
		public class Protocol
		{
			public int EapOffsetSize { get { return 4; } }
			public int HeaderSize { get { return 20; } }
			public int PacketSize { get { return 3; } }
			public int VersionSize { get { return 1; } }
			public int SourceNodeSize { get { return 2; } }
			public int DestinationNodeSize { get { return 2; } }
			public int ProtocolNumberSize { get { return 4; } }
			public int SequenceNumberSize { get { return 4; } }
			public int OptionSize { get { return 1; } }
			public int GroupSize { get { return 1; } }
			public int TypeSize { get { return 1; } }
			public int CodeSize { get { return 1; } }
			public int EapPayloadMaxSize { get { return 64768; } }

			/// <summary>
			/// These are the defaults applied by the SendProtocol constructor; each getter calls
			/// JigExtensions.HexChange2Byte again on every read.
			/// </summary>
			public byte VersionNumber { get { return JigExtensions.HexChange2Byte("40").First(); } }
			public byte[] ProtocolDefaultNumber { get { return JigExtensions.HexChange2Byte("a0000001"); } }
			public byte GroupNumber { get { return JigExtensions.HexChange2Byte("10").First(); } }
			public byte CodeNumber { get { return JigExtensions.HexChange2Byte("00").First(); } }
			public byte[] NodeHostNumber { get { return JigExtensions.HexChange2Byte("0000"); } }
			public byte[] ArmSys2Number { get { return JigExtensions.HexChange2Byte("a202"); } }
			public byte CmdNumber { get { return JigExtensions.HexChange2Byte("00").First(); } }
			public byte ResNumber { get { return JigExtensions.HexChange2Byte("01").First(); } }

			/// <summary>
			/// ReceiveProtocol.Validate compares the 4-byte Result, read as an integer, against
			/// this value.
			/// </summary>
			public int ResultSuccess { get { return 0; } }

			public byte Type { get; private set; }
			public byte Version { get; private set; }
			public byte Option { get; private set; }
			public byte Code { get; private set; }
			public byte Group { get; private set; }
			public byte[] SourceNode { get; private set; }
			public byte[] DestinationNode { get; private set; }
			public byte[] Packet { get; private set; }
			public byte[] SequenceNumber { get; private set; }
			public byte[] Offset { get; private set; }
			public byte[] ProtocolNumber { get; private set; }
			public byte[] Payload { get; private set; }
			public int Size { get; private set; }

			/// <summary>
			/// Random.Next excludes its upper bound, so the number is 0 to 32766. It is stored as 4
			/// bytes in reversed BitConverter order.
			/// </summary>
			public void CreateAndSetSequenceNumber()
			{
				try
				{
					var rd = new Random();
					SetSequenceNumber(rd.Next(0, Int16.MaxValue));
				}
				catch (Common.JigCustomException) { throw; }
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}

			/// <summary>
			/// Builds a copy in which the offset and every multi-byte header field are reversed;
			/// single bytes and the payload are unchanged. It returns the copy's offset followed by
			/// Size bytes of header plus payload, starting at the original offset. That offset is
			/// read from the reversed Offset, which assumes Offset was stored the way
			/// SetOffset(int) stores it.
			/// </summary>
			public virtual byte[] ToLittleEndian()
			{
				try
				{
					var offset = BitConverter.ToInt32(Offset.Reverse().ToArray(), 0);
					var size = Size;

					var conv = new Protocol();
					conv.SetOffset(Offset.Reverse().ToArray());
					conv.SetPacketSize(Packet.Reverse().ToArray());
					conv.SetVersion(Version);
					conv.SetSourceNode(SourceNode.Reverse().ToArray());
					conv.SetDestinationNode(DestinationNode.Reverse().ToArray());
					conv.SetProtocolNumber(ProtocolNumber.Reverse().ToArray());
					conv.SetSequenceNumber(SequenceNumber.Reverse().ToArray());
					conv.SetOption(Option);
					conv.SetGroup(Group);
					conv.SetType(Type);
					conv.SetCode(Code);
					conv.SetPayload(Payload);

					var protocol = new List<byte>();
					protocol.AddRange(conv.Offset);	//オフセットはビッグ
					protocol.AddRange(conv.GetData().Skip(offset).Take(size).ToArray());// GetProtocol()は、ビッグエンディアン。offsetから指定サイズ抽出
					return protocol.ToArray();
				}
				catch (Common.JigCustomException) { throw; }
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}
			/// <summary>
			/// Expects the wire layout of a 4-byte offset, a 20-byte header, then the payload. With
			/// fewer than 24 bytes, some single-byte header field is left empty, and SetHeader
			/// throws a wrapped exception when indexing it.
			/// </summary>
			public void SetProtocol(byte[] protocol)
			{
				try
				{
					SetOffset(protocol.Take((int)EapOffsetSize).ToArray());
					SetData(protocol.Skip((int)EapOffsetSize).ToArray());
				}
				catch (Common.JigCustomException) { throw; }
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}

			/// <summary>
			/// The payload goes through the virtual SetPayload, so a ReceiveProtocol splits it
			/// further into reserved, result and data.
			/// </summary>
			public void SetData(byte[] data)
			{
				try
				{
					SetHeader(data.Take((int)HeaderSize).ToArray());
					SetPayload(data.Skip((int)HeaderSize).ToArray());
				}
				catch (Common.JigCustomException) { throw; }
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}

			/// <summary>
			/// The running index advances by each field size in GetHeader order; single-byte fields
			/// are taken as element 0 of their one-byte slice.
			/// </summary>
			public void SetHeader(byte[] header)
			{
				try
				{
					var index = 0;
					var packet = header.Skip(index).Take((int)PacketSize).ToArray(); index += (int)PacketSize;
					var version = header.Skip(index).Take((int)VersionSize).ToArray(); index += (int)VersionSize;
					var sourceNode = header.Skip(index).Take((int)SourceNodeSize).ToArray(); index += (int)SourceNodeSize;
					var destinationNode = header.Skip(index).Take((int)DestinationNodeSize).ToArray(); index += (int)DestinationNodeSize;
					var protocolNumber = header.Skip(index).Take((int)ProtocolNumberSize).ToArray(); index += (int)ProtocolNumberSize;
					var sequenceNumber = header.Skip(index).Take((int)SequenceNumberSize).ToArray(); index += (int)SequenceNumberSize;
					var option = header.Skip(index).Take((int)OptionSize).ToArray(); index += (int)OptionSize;
					var group = header.Skip(index).Take((int)GroupSize).ToArray(); index += (int)GroupSize;
					var type = header.Skip(index).Take((int)TypeSize).ToArray(); index += (int)TypeSize;
					var code = header.Skip(index).Take((int)CodeSize).ToArray(); index += (int)CodeSize;

					SetPacketSize(packet);
					SetVersion(version[0]);
					SetSourceNode(sourceNode);
					SetDestinationNode(destinationNode);
					SetProtocolNumber(protocolNumber);
					SetSequenceNumber(sequenceNumber);
					SetOption(option[0]);
					SetGroup(group[0]);
					SetType(type[0]);
					SetCode(code[0]);
				}
				catch (Common.JigCustomException) { throw; }
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}

			public void SetType(byte type)
			{
				Type = type;
			}

			public virtual void SetPayload(byte[] payload)
			{
				Payload = payload;
			}

			/// <summary>
			/// Example: 300 is stored as 00 00 01 2C on a little-endian machine.
			/// </summary>
			public void SetSequenceNumber(int sequenceNumber)
			{
				try
				{
					SetSequenceNumber(BitConverter.GetBytes(sequenceNumber).Reverse().ToArray());
				}
				catch (Common.JigCustomException) { throw; }
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}

			public void SetSequenceNumber(byte[] sequenceNumber)
			{
				SequenceNumber = sequenceNumber;
			}

			/// <summary>
			/// With no size given (or a negative one), Size covers header plus payload past the
			/// offset. Example: a 4-byte payload at offset 0 gives 24. The payload must already be
			/// set, because it is read here.
			/// </summary>
			public void SetOffsetAndSize(int offset, int size = -1)
			{
				SetOffset(offset);

				if (size >= 0)
				{
					Size = size;
				}
				else
				{
					Size = GetPayload().Length + (int)HeaderSize - offset;
				}
			}

			/// <summary>
			/// Example: 1464 is stored as 00 00 05 B8 on a little-endian machine.
			/// </summary>
			public void SetOffset(int offset)
			{
				try
				{
					var data = BitConverter.GetBytes(offset).Reverse().ToArray();
					SetOffset(data);
				}
				catch (Common.JigCustomException) { throw; }
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}


			public void SetOffset(byte[] offset)
			{
				Offset = offset;
			}

			/// <summary>
			/// Keeps only the low three bytes, in big-endian order. Example: 24 becomes 00 00 18.
			/// Values of 2^24 and above lose their top byte.
			/// </summary>
			public void SetPacketSize(int packetSize)
			{
				try
				{
					var size = BitConverter.GetBytes(packetSize).Reverse();
					var count = size.Count();
					SetPacketSize(size.Skip(count - 3).ToArray());
				}
				catch (Common.JigCustomException) { throw; }
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}
			public void SetPacketSize(byte[] packetSize)
			{
				Packet = packetSize;
			}

			public void SetVersion(byte version)
			{
				Version = version;
			}

			public void SetSourceNode(byte[] sourceNode)
			{
				SourceNode = sourceNode;
			}

			public void SetDestinationNode(byte[] destinationNode)
			{
				DestinationNode = destinationNode;
			}

			public void SetProtocolNumber(byte[] protocolNumber)
			{
				ProtocolNumber = protocolNumber;
			}

			public void SetOption(byte option)
			{
				Option = option;
			}

			public void SetGroup(byte group)
			{
				Group = group;
			}

			public void SetCode(byte code)
			{
				Code = code;
			}

			public byte[] GetProtocol()
			{
				/*
				既にビッグエンディアンでセットした前提で、クラスから構造を作る。
				eEAPオフセットはビッグエンディアンで入っている想定
				*/
				try
				{
					// Returns Offset followed by Size bytes of header plus payload from that
					// offset. With offset 0 and Size 24, that is 28 bytes.
					var offset = BitConverter.ToInt32(Offset.Reverse().ToArray(), 0);
					var protocol = new List<byte>();
					protocol.AddRange(Offset);  //オフセットはビッグ
					protocol.AddRange(GetData().Skip(offset).Take(Size).ToArray());// GetProtocol()は、ビッグエンディアン。offsetから指定サイズ抽出
					return protocol.ToArray();
				}
				catch (Common.JigCustomException) { throw; }
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}

			public virtual byte[] GetPayload()
			{
				return Payload;
			}
			/// <summary>
			/// GetPayload is virtual, so for a ReceiveProtocol this rejoins reserved, result and
			/// data into the full message body.
			/// </summary>
			public byte[] GetData()
			{
				try
				{
					var data = new List<byte>();
					data.AddRange(GetHeader());
					data.AddRange(GetPayload());
					return data.ToArray();
				}
				catch (Common.JigCustomException) { throw; }
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}

			/// <summary>
			/// Any array field that is still null makes AddRange throw, and the exception is
			/// wrapped in JigCustomException.
			/// </summary>
			public byte[] GetHeader()
			{
				try
				{
					var header = new List<byte>();
					header.AddRange(Packet);
					header.Add(Version);
					header.AddRange(SourceNode);
					header.AddRange(DestinationNode);
					header.AddRange(ProtocolNumber);
					header.AddRange(SequenceNumber);
					header.Add(Option);
					header.Add(Group);
					header.Add(Type);
					header.Add(Code);

					return header.ToArray();
				}
				catch (Common.JigCustomException) { throw; }
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}

			/// <summary>
			/// The base version accepts anything; only ReceiveProtocol overrides it.
			/// </summary>
			public virtual void Validate() { }
		}

		public class SendProtocol : Protocol
		{
			/// <summary>
			/// Fills every header field except Type and SequenceNumber. With the empty payload,
			/// Size starts at 20 and the packet size at 0; WriteRead recomputes both.
			/// </summary>
			public SendProtocol()
			{
				SetPayload(new byte[0]);
				SetOffsetAndSize(0);
				SetPacketSize(0);

				SetVersion(VersionNumber);
				SetSourceNode(NodeHostNumber);
				SetDestinationNode(ArmSys2Number);
				SetProtocolNumber(ProtocolDefaultNumber);
				SetOption(CmdNumber);
				SetGroup(GroupNumber);
				SetCode(CodeNumber);
			}
			/// <summary>
			/// Each command method in this class sets this to its Type plus one.
			/// </summary>
			public byte ReplyType { get; private set; }
			public void SetReplyType(byte type)
			{
				ReplyType = type;
			}
		}

		/// <summary>
		/// Splits its payload into 4 reserved bytes, a 4-byte result and the remaining data.
		/// GetPayload joins them back, so GetData still yields the whole message.
		/// </summary>
		public class ReceiveProtocol : Protocol
		{
			public int ReservedSize { get { return 4; } }
			public int ResultSize { get { return 0x04; } }

			public byte[] Reserved { get; private set; }
			public byte[] Result { get; private set; }
			public byte[] Data { get; private set; }

			/// <summary>
			/// Unlike the base version, this also reverses Reserved and Result. It returns the
			/// offset plus the whole header and payload rather than a Size slice, since Size is not
			/// set on a parsed reply. Data is copied unchanged.
			/// </summary>
			public override byte[] ToLittleEndian()
			{
				try
				{
					var proto = new ReceiveProtocol();
					proto.SetOffset(Offset.Reverse().ToArray());
					proto.SetPacketSize(Packet.Reverse().ToArray());
					proto.SetVersion(Version);
					proto.SetSourceNode(SourceNode.Reverse().ToArray());
					proto.SetDestinationNode(DestinationNode.Reverse().ToArray());
					proto.SetProtocolNumber(ProtocolNumber.Reverse().ToArray());
					proto.SetSequenceNumber(SequenceNumber.Reverse().ToArray());
					proto.SetOption(Option);
					proto.SetGroup(Group);
					proto.SetType(Type);
					proto.SetCode(Code);
					proto.SetReserved(Reserved.Reverse().ToArray());
					proto.SetResult(Result.Reverse().ToArray());
					proto.SetReceiveData(Data);

					var offset = BitConverter.ToInt32(proto.Offset.Reverse().ToArray(), 0);

					var protocol = new List<byte>();
					protocol.AddRange(proto.Offset);  //オフセットはビッグ

					protocol.AddRange(proto.GetData());// GetData()は、ビッグエンディアン
					return protocol.ToArray();
				}
				catch (Common.JigCustomException) { throw; }
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}

			public void SetReceiveData(byte[] data)
			{
				Data = data;
			}

			/// <summary>
			/// A payload shorter than 8 bytes does not throw here. It leaves Reserved or Result
			/// short and Data empty, and Validate then fails on the short Result.
			/// </summary>
			public override void SetPayload(byte[] payload)
			{
				try
				{
					var index = 0;
					var reserved = payload.Skip(index).Take((int)ReservedSize).ToArray(); index += (int)ReservedSize;
					var result = payload.Skip(index).Take((int)ResultSize).ToArray(); index += (int)ResultSize;
					SetReserved(reserved);
					SetResult(result);

					var data = payload.Skip(index).ToArray();
					SetReceiveData(data);
				}
				catch (Common.JigCustomException) { throw; }
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}

			public void SetReserved(byte[] reserved)
			{
				Reserved = reserved;
			}

			public void SetResult(byte[] result)
			{
				Result = result;
			}

			public override byte[] GetPayload()
			{
				try
				{
					var payload = new List<byte>();
					payload.AddRange(Reserved);
					payload.AddRange(Result);
					payload.AddRange(Data);
					return payload.ToArray();
				}
				catch (Common.JigCustomException) { throw; }
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}

			/// <summary>
			/// Reads Result as a 32-bit integer. A non-zero value is logged through SetErrorAsync
			/// (not awaited) and thrown. Example: Type 0x15 with Result bytes 01 00 00 00 gives
			/// "Command (0x15) Error. result: 01000000". The catch wraps this ArgumentException in
			/// JigCustomException, and also any exception from reading a Result shorter than 4
			/// bytes.
			/// </summary>
			public override void Validate()
			{
				try
				{
					if (BitConverter.ToInt32(Result, 0) != ResultSuccess)
					{
						var msg = "Command (0x" + Type.ToString("X2") + ") Error. result: " + BitConverter.ToString(Result).Replace("-", string.Empty);
						Common.JigLogManager.Instance.SetErrorAsync(msg);
						throw new ArgumentException(msg);
					}
				}
				catch (Exception ex) { throw new Common.JigCustomException(ex); }
			}
		}
		#endregion
	}
}
