/*
 * Encodes and decodes protobuf-style messages and length-prefixed stream frames, capping every
 * size at 16 MiB. Writer appends tagged varint and length-delimited fields to a memory buffer.
 * Reader parses a byte array into a flat field list when constructed, and its lookups return the
 * first field with a given id. Child parses a nested message, limited to depth 8. ReadFrame and
 * WriteFrame carry messages with a 1–4 byte little-endian header.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
namespace SoldeLin.Compatibility;

public static class Wire {
 public const int Maximum=16777216;
 /// <summary>Wire types that Reader accepts for a field.</summary>
 public static class Type{public const int Bytes=2;}
 /// <summary>
 /// Emits 7 bits per byte, low bits first, setting the high bit on every byte except the last; 300
 /// becomes 0xAC 0x02.
 /// </summary>
 public static void Varint(Stream output,ulong value){while(value>=128){output.WriteByte((byte)((value&127)|128));value>>=7;}output.WriteByte((byte)value);}
 /// <summary>
 /// At most ten bytes are read. The tenth may only supply bit 63, so any value above 1 there would
 /// overflow a ulong.
 /// </summary>
 public static ulong ReadVarint(Stream input){ulong result=0;for(int i=0;i<10;i++){int value=input.ReadByte();if(value<0)throw new EndOfStreamException();if(i==9&&value>1)throw new InvalidDataException("Varint overflow");result|=(ulong)(value&127)<<(7*i);if((value&128)==0)return result;}throw new InvalidDataException("Invalid varint");}
 public static byte[] ReadExact(Stream input,int length){if(length<0||length>Maximum)throw new InvalidDataException("Read limit");byte[] data=new byte[length];int offset=0;while(offset<length){int read=input.Read(data,offset,length-offset);if(read<=0)throw new EndOfStreamException();offset+=read;}return data;}
 /// <summary>
 /// The low two bits of the first byte give the extra header bytes and the rest give the payload
 /// length. For 0x91 0x01 the header is two bytes, 0x191, so the frame is 401 &gt;&gt; 2 = 100
 /// bytes.
 /// </summary>
 public static byte[] ReadFrame(Stream input,int maximum=Maximum){int first=input.ReadByte();if(first<0)throw new EndOfStreamException();uint header=(uint)first;int length=(first&3)+1;for(int i=1;i<length;i++){int next=input.ReadByte();if(next<0)throw new EndOfStreamException();header|=(uint)next<<(8*i);}uint frame=header>>2;if(maximum<0||frame>(ulong)maximum||frame>Maximum)throw new InvalidDataException("Frame limit");return ReadExact(input,(int)frame);}
 /// <summary>
 /// The header size follows the payload length: up to 63 bytes fit one header byte, 16383 two,
 /// 4194303 three, otherwise four. Header and payload go out in one Write and are then flushed.
 /// </summary>
 public static void WriteFrame(Stream output,byte[] data){ if(data==null||data.Length>Maximum)throw new InvalidDataException("Frame limit"); int length=data.Length<=63?1:data.Length<=16383?2:data.Length<=4194303?3:4; uint header=(uint)((data.Length<<2)|(length-1)); byte[] raw=new byte[length+data.Length]; for(int i=0;i<length;i++)raw[i]=(byte)(header>>(8*i));Buffer.BlockCopy(data,0,raw,length,data.Length);output.Write(raw,0,raw.Length);output.Flush();}

 public sealed class Writer {
  readonly MemoryStream buffer=new MemoryStream();
  /// <summary>
  /// The tag packs the field number and wire type as field &lt;&lt; 3 | type; field numbers must be
  /// 1 to 2^29-1.
  /// </summary>
  void Tag(int field,int type){if(field<1||field>0x1fffffff)throw new ArgumentOutOfRangeException("field");Wire.Varint(buffer,(ulong)field<<3|(uint)type);}
  public Writer Number(int field,ulong value){Tag(field,0);Wire.Varint(buffer,value);Check();return this;}
  /// <summary>
  /// ZigZag encoding keeps small negative numbers short: 0→0, -1→1, 1→2, -2→3.
  /// </summary>
  public Writer Signed(int field,int value){return Number(field,unchecked((uint)((value<<1)^(value>>31))));}
  /// <summary>
  /// The 16 extra bytes leave room for the tag and length varints, so the buffer stays under
  /// Maximum.
  /// </summary>
  public Writer Bytes(int field,byte[] value){if(value==null||value.Length>Wire.Maximum||buffer.Length+value.Length+16>Wire.Maximum)throw new InvalidDataException("Message limit");Tag(field,2);Wire.Varint(buffer,(ulong)value.Length);buffer.Write(value,0,value.Length);Check();return this;}
  public Writer Text(int field,string value){return Bytes(field,Encoding.UTF8.GetBytes(value));}
  public Writer Message(int field,Writer value){return Bytes(field,value.ToArray());}
  void Check(){if(buffer.Length>Wire.Maximum)throw new InvalidDataException("Message limit");}
  public byte[] ToArray(){return buffer.ToArray();}
 }

 public sealed class Field{public readonly int Id;public readonly int Type;public readonly ulong Number;public readonly byte[] Data;internal Field(int id,int type,ulong number,byte[] data){Id=id;Type=type;Number=number;Data=data;}}
 public sealed class Reader {
  readonly List<Field> fields=new List<Field>();
  readonly int depth;
  public IEnumerable<Field> Fields{get{return fields.AsReadOnly();}}
  public Reader(byte[] data):this(data,0){}
  /// <summary>
  /// Accepts only wire types 0, 1, 2 and 5, with fixed 64- and 32-bit values kept as raw bytes in
  /// Data; other types throw. A type-2 length is checked against the remaining input before
  /// allocation, and at most 16384 fields are read.
  /// </summary>
  Reader(byte[] data,int depth){if(data==null||data.Length>Wire.Maximum||depth>8)throw new InvalidDataException("Message limit");this.depth=depth;using(MemoryStream input=new MemoryStream(data,false)){while(input.Position<input.Length){if(fields.Count>=16384)throw new InvalidDataException("Too many fields");ulong key=Wire.ReadVarint(input);ulong id=key>>3;int type=(int)(key&7);if(id<1||id>0x1fffffff)throw new InvalidDataException("Invalid field");ulong number=0;byte[] payload=new byte[0];if(type==0)number=Wire.ReadVarint(input);else if(type==2){ulong length=Wire.ReadVarint(input);if(length>(ulong)(input.Length-input.Position))throw new InvalidDataException("Truncated field");payload=Wire.ReadExact(input,(int)length);}else if(type==1||type==5)payload=Wire.ReadExact(input,type==1?8:4);else throw new InvalidDataException("Unsupported wire type");fields.Add(new Field((int)id,type,number,payload));}}}
  public bool Has(int id){foreach(Field field in fields)if(field.Id==id)return true;return false;}
  /// <summary>
  /// Requires exactly one field with this id, of the given type.
  /// </summary>
  public void Unique(int id,int type){int count=0;foreach(Field field in fields)if(field.Id==id){if(field.Type!=type || ++count>1)throw new InvalidDataException("Ambiguous field");}if(count!=1)throw new InvalidDataException("Missing field");}
  /// <summary>
  /// A missing field yields an empty array, and Number yields 0, so absence and an empty value look
  /// alike unless Has or Unique is checked first.
  /// </summary>
  public byte[] Bytes(int id){foreach(Field field in fields)if(field.Id==id&&field.Type==2)return field.Data;return new byte[0];}
  /// <summary>
  /// The strict UTF-8 decoder throws on invalid bytes instead of substituting replacement
  /// characters.
  /// </summary>
  public string Text(int id){ return new UTF8Encoding(false,true).GetString(Bytes(id)); }
  public ulong Number(int id){foreach(Field field in fields)if(field.Id==id&&field.Type==0)return field.Number;return 0;}
  /// <summary>
  /// Reverses ZigZag (3 becomes -2) and rejects any value above 32 bits.
  /// </summary>
  public int Signed(int id){ulong value=Number(id);if(value>uint.MaxValue)throw new InvalidDataException("Signed integer overflow");return (int)((long)(value>>1)^-(long)(value&1));}
  /// <summary>
  /// A missing field parses as an empty array, giving a child with no fields; nesting deeper than 8
  /// levels throws.
  /// </summary>
  public Reader Child(int id){return new Reader(Bytes(id),depth+1);}
 }
}
