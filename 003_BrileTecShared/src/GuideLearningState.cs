/*
 * Holds one owner's guide progress and converts it to and from a compact binary payload. The
 * constructor sorts entries by ordinal topic id and then by lesson revision, so the same set of
 * entries always writes the same bytes. FlagsFor returns None for any pair it lacks. ToBytes and
 * FromBytes both run Validate, so writing and reading enforce the same rules.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using System.Text.RegularExpressions; namespace BrileTec.Shared.Networking; public sealed record GuideProgressEntry(string TopicId,int LessonRevision,GuideProgressFlags Flags); public sealed class GuideLearningState { public int OwnerId{get;} public int Revision{get;} public IReadOnlyList<GuideProgressEntry> Entries{get;} public GuideLearningState(int ownerId,int revision,IEnumerable<GuideProgressEntry> entries){ OwnerId=ownerId;Revision=revision;Entries=Array.AsReadOnly(entries.OrderBy(e=>e.TopicId,StringComparer.Ordinal).ThenBy(e=>e.LessonRevision).ToArray()); } public GuideProgressFlags FlagsFor(string topicId,int revision=1)=>Entries.FirstOrDefault(e=>e.TopicId==topicId&&e.LessonRevision==revision)?.Flags??GuideProgressFlags.None; }
public static class GuideLearningStateSerializer { public const byte Version=1;public const int MaximumPayloadBytes=8192;
 /// <summary>
 /// Validating first keeps the byte and ushort casts lossless, because ids are capped at 48 bytes,
 /// revisions at 65535 and entries at 128. For example, one entry "a1" at revision 1 takes the
 /// 11-byte header plus 1 + 2 + 2 + 1, giving 17 bytes.
 /// </summary>
 public static byte[] ToBytes(GuideLearningState state){Validate(state);using var output=new MemoryStream();using var writer=new BinaryWriter(output,Encoding.UTF8,true);writer.Write(Version);writer.Write(state.OwnerId);writer.Write(state.Revision);writer.Write((ushort)state.Entries.Count);foreach(var entry in state.Entries){var bytes=Encoding.UTF8.GetBytes(entry.TopicId);writer.Write((byte)bytes.Length);writer.Write(bytes);writer.Write((ushort)entry.LessonRevision);writer.Write((byte)entry.Flags);}return output.ToArray();}
 /// <summary>
 /// Eleven bytes is the header alone (1 + 4 + 4 + 2). The n + 3 check confirms that the id, the
 /// two-byte revision and the flag byte are all present before they are read.
 /// </summary>
 public static GuideLearningState FromBytes(ReadOnlySpan<byte> payload){if(payload.Length<11||payload.Length>MaximumPayloadBytes||payload[0]!=Version)throw new InvalidDataException("Unsupported guide state.");using var input=new MemoryStream(payload.ToArray(),false);using var reader=new BinaryReader(input,ProtocolBinaryIO.StrictUtf8);reader.ReadByte();var owner=reader.ReadInt32();var rev=reader.ReadInt32();int count=reader.ReadUInt16();if(count>128)throw new InvalidDataException("Too many guide topics.");var entries=new GuideProgressEntry[count];for(int i=0;i<count;i++){int n=reader.ReadByte();if(n<1||n>48||input.Length-input.Position<n+3)throw new InvalidDataException("Invalid guide topic length.");string id=ProtocolBinaryIO.StrictUtf8.GetString(reader.ReadBytes(n));entries[i]=new GuideProgressEntry(id,reader.ReadUInt16(),(GuideProgressFlags)reader.ReadByte());}if(input.Position!=input.Length)throw new InvalidDataException("Trailing guide state bytes.");var state=new GuideLearningState(owner,rev,entries);Validate(state);return state;}
 /// <summary>
 /// Ids may contain only lowercase ASCII letters, digits, '-' and '.'. Flags may use only the low
 /// four bits, and each (topic, revision) pair may appear once.
 /// </summary>
 public static void Validate(GuideLearningState state){if(state.OwnerId<=0||state.Revision<0||state.Entries.Count>128)throw new InvalidDataException("Invalid guide owner or revision.");var seen=new HashSet<(string,int)>();foreach(var e in state.Entries){if(string.IsNullOrEmpty(e.TopicId)||Encoding.UTF8.GetByteCount(e.TopicId)>48||e.TopicId.Any(c=>!((c>='a'&&c<='z')||(c>='0'&&c<='9')||c is'-'or'.'))||e.LessonRevision<1||e.LessonRevision>ushort.MaxValue||((byte)e.Flags&~0b1111)!=0||!seen.Add((e.TopicId,e.LessonRevision)))throw new InvalidDataException("Invalid guide progress entry.");}}}
