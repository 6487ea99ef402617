/*
 * Defines a protocol buffer message for a party companion: its id, name, HP and MP with their
 * maxima, ailment text, X/Y position, map id, level, tame time and experience values. Parsing runs
 * through InternalMergeFrom, which maps each tag to a property setter. Writing runs through
 * InternalWriteTo, which emits every non-default field in field-number order. CalculateSize
 * mirrors InternalWriteTo byte for byte. Zero numbers and empty strings are skipped when writing,
 * sizing, hashing and merging. Fields the parser does not recognise are kept in _unknownFields and
 * carried through copying, equality, hashing, sizing and writing.
 */
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace MirNext.Protocol
{
    /// <summary>
    /// The debugger shows the JSON diagnostic text that ToString produces rather than the type
    /// name.
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class PartyCompanion : IMessage<PartyCompanion>, IDeepCloneable<PartyCompanion>, IBufferMessage
    {
        /// <summary>
        /// Null until an unrecognised tag is parsed or merged in; every method that reads it checks
        /// for null first.
        /// </summary>
        private Google.Protobuf.UnknownFieldSet _unknownFields;

        /// <summary>
        /// Each number is tied to hard-coded tags further down, where tag = (number &lt;&lt; 3) |
        /// wire type; for example Name is 2 with wire type 2, giving 18 (0x12), so changing a
        /// number means changing those tags too.
        /// </summary>
        public const int IdFieldNumber          = 1;
        public const int NameFieldNumber        = 2;
        public const int HpFieldNumber          = 3;
        public const int MaxHpFieldNumber       = 4;
        public const int MpFieldNumber          = 5;
        public const int MaxMpFieldNumber       = 6;
        public const int AilmentFieldNumber     = 7;
        public const int XFieldNumber           = 8;
        public const int YFieldNumber           = 9;
        public const int MapIdFieldNumber       = 10;
        public const int LevelFieldNumber       = 11;
        public const int TameSecsFieldNumber    = 12;
        public const int ExpFieldNumber         = 13;
        public const int ExpToNextFieldNumber   = 14;

        private ulong id_;
        private int hp_;
        private int maxHp_;
        private int mp_;
        private int maxMp_;
        private int x_;
        private int y_;
        private int level_;
        private int tameSecs_;
        private int exp_;
        private int expToNext_;
        /// <summary>
        /// Strings start as empty rather than null because the setters reject null, and the Length
        /// checks in hashing, sizing, writing and merging would throw on null.
        /// </summary>
        private string name_ = "";
        private string ailment_ = "";
        private string mapId_ = "";

        /// <summary>
        /// The factory gives each parse a fresh instance, so parsed values never merge into a
        /// shared object.
        /// </summary>
        public static MessageParser<PartyCompanion> Parser { get; } =
            new MessageParser<PartyCompanion>(() => new PartyCompanion());

        public static MessageDescriptor Descriptor => GameReflection.Descriptor.MessageTypes[59];
        MessageDescriptor IMessage.Descriptor => Descriptor;

        public PartyCompanion() { }
        /// <summary>
        /// Strings can be shared because they are immutable; the unknown-field set is cloned so
        /// that later merges into the copy do not alter the original.
        /// </summary>
        public PartyCompanion(PartyCompanion other) : this()
        {
            id_ = other.id_;
            name_ = other.name_;
            hp_ = other.hp_;
            maxHp_ = other.maxHp_;
            mp_ = other.mp_;
            maxMp_ = other.maxMp_;
            ailment_ = other.ailment_;
            x_ = other.x_;
            y_ = other.y_;
            mapId_ = other.mapId_;
            level_ = other.level_;
            tameSecs_ = other.tameSecs_;
            exp_ = other.exp_;
            expToNext_ = other.expToNext_;
            _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        public PartyCompanion Clone() => new PartyCompanion(this);

        public ulong Id { get => id_; set => id_ = value; }
        /// <summary>
        /// CheckNotNull throws ArgumentNullException on null, keeping the invariant that Name is
        /// never null; Ailment and MapId behave the same way.
        /// </summary>
        public string Name { get => name_; set => name_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        public int Hp { get => hp_; set => hp_ = value; }
        public int MaxHp { get => maxHp_; set => maxHp_ = value; }
        public int Mp { get => mp_; set => mp_ = value; }
        public int MaxMp { get => maxMp_; set => maxMp_ = value; }
        public string Ailment { get => ailment_; set => ailment_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        public int X { get => x_; set => x_ = value; }
        public int Y { get => y_; set => y_ = value; }
        public string MapId { get => mapId_; set => mapId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        public int Level { get => level_; set => level_ = value; }
        public int TameSecs { get => tameSecs_; set => tameSecs_ = value; }
        public int Exp { get => exp_; set => exp_ = value; }
        public int ExpToNext { get => expToNext_; set => expToNext_ = value; }

        /// <summary>
        /// The as-cast turns any object that is not a PartyCompanion into null, which the typed
        /// overload answers with false.
        /// </summary>
        public override bool Equals(object other) => Equals(other as PartyCompanion);

        public bool Equals(PartyCompanion other)
        {
            if (other == null) return false;
            if (ReferenceEquals(other, this)) return true;
            // Unknown fields take part in equality, so two messages with identical properties but
            // different unrecognised data are not equal.
            return Id == other.Id && Name == other.Name
                && Hp == other.Hp && MaxHp == other.MaxHp
                && Mp == other.Mp && MaxMp == other.MaxMp
                && Ailment == other.Ailment
                && X == other.X && Y == other.Y && MapId == other.MapId
                && Level == other.Level && TameSecs == other.TameSecs
                && Exp == other.Exp && ExpToNext == other.ExpToNext
                && Equals(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// The hash starts at 1 and XORs in only non-default fields, so a message with all defaults
        /// and no unknown fields hashes to 1; equal messages have equal fields, so the hash agrees
        /// with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 1;
            if (Id != 0UL) hash ^= Id.GetHashCode();
            if (Name.Length != 0) hash ^= Name.GetHashCode();
            if (Hp != 0) hash ^= Hp.GetHashCode();
            if (MaxHp != 0) hash ^= MaxHp.GetHashCode();
            if (Mp != 0) hash ^= Mp.GetHashCode();
            if (MaxMp != 0) hash ^= MaxMp.GetHashCode();
            if (Ailment.Length != 0) hash ^= Ailment.GetHashCode();
            if (X != 0) hash ^= X.GetHashCode();
            if (Y != 0) hash ^= Y.GetHashCode();
            if (MapId.Length != 0) hash ^= MapId.GetHashCode();
            if (Level != 0) hash ^= Level.GetHashCode();
            if (TameSecs != 0) hash ^= TameSecs.GetHashCode();
            if (Exp != 0) hash ^= Exp.GetHashCode();
            if (ExpToNext != 0) hash ^= ExpToNext.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        public override string ToString() => Google.Protobuf.JsonFormatter.ToDiagnosticString(this);

        /// <summary>
        /// WriteRawMessage ends up in InternalWriteTo below, which does the actual encoding.
        /// </summary>
        public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            // 0x08 is field 1 with wire type 0 (varint); a zero Id is omitted, and a reader then
            // sees the default 0 anyway.
            if (Id != 0UL)       { output.WriteRawTag((byte)0x08); output.WriteUInt64(Id); }
            // WriteString writes a varint length prefix followed by the UTF-8 bytes.
            if (Name.Length != 0) { output.WriteRawTag((byte)0x12); output.WriteString(Name); }
            // WriteInt32 sign-extends negatives to 64 bits, so a value such as Hp = -1 takes 10
            // varint bytes.
            if (Hp != 0)         { output.WriteRawTag((byte)0x18); output.WriteInt32(Hp); }
            if (MaxHp != 0)      { output.WriteRawTag((byte)0x20); output.WriteInt32(MaxHp); }
            if (Mp != 0)         { output.WriteRawTag((byte)0x28); output.WriteInt32(Mp); }
            if (MaxMp != 0)      { output.WriteRawTag((byte)0x30); output.WriteInt32(MaxMp); }
            if (Ailment.Length != 0) { output.WriteRawTag((byte)0x3a); output.WriteString(Ailment); }
            if (X != 0)          { output.WriteRawTag((byte)0x40); output.WriteInt32(X); }
            if (Y != 0)          { output.WriteRawTag((byte)0x48); output.WriteInt32(Y); }
            if (MapId.Length != 0) { output.WriteRawTag((byte)0x52); output.WriteString(MapId); }
            if (Level != 0)      { output.WriteRawTag((byte)0x58); output.WriteInt32(Level); }
            if (TameSecs != 0)   { output.WriteRawTag((byte)0x60); output.WriteInt32(TameSecs); }
            if (Exp != 0)        { output.WriteRawTag((byte)0x68); output.WriteInt32(Exp); }
            if (ExpToNext != 0)  { output.WriteRawTag((byte)0x70); output.WriteInt32(ExpToNext); }
            // Unknown fields are written after all known ones, so a round trip keeps them,
            // although not at their original positions.
            if (_unknownFields != null) _unknownFields.WriteTo(ref output);
        }

        /// <summary>
        /// Every field number here is 15 or below, so each tag takes 1 byte; for example Hp = 300
        /// costs 1 + 2 = 3 bytes, and Name = "Rex" costs 1 + 1 + 3 = 5.
        /// </summary>
        public int CalculateSize()
        {
            int size = 0;
            if (Id != 0UL) size += 1 + CodedOutputStream.ComputeUInt64Size(Id);
            if (Name.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Name);
            if (Hp != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Hp);
            if (MaxHp != 0) size += 1 + CodedOutputStream.ComputeInt32Size(MaxHp);
            if (Mp != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Mp);
            if (MaxMp != 0) size += 1 + CodedOutputStream.ComputeInt32Size(MaxMp);
            if (Ailment.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Ailment);
            if (X != 0) size += 1 + CodedOutputStream.ComputeInt32Size(X);
            if (Y != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Y);
            if (MapId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(MapId);
            if (Level != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Level);
            if (TameSecs != 0) size += 1 + CodedOutputStream.ComputeInt32Size(TameSecs);
            if (Exp != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Exp);
            if (ExpToNext != 0) size += 1 + CodedOutputStream.ComputeInt32Size(ExpToNext);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        /// <summary>
        /// Only non-default values in other overwrite this one, so a zero or empty value can never
        /// clear a field; with this.Hp = 50 and other.Hp = 0, Hp stays 50.
        /// </summary>
        public void MergeFrom(PartyCompanion other)
        {
            if (other == null) return;
            if (other.Id != 0UL) Id = other.Id;
            if (other.Name.Length != 0) Name = other.Name;
            if (other.Hp != 0) Hp = other.Hp;
            if (other.MaxHp != 0) MaxHp = other.MaxHp;
            if (other.Mp != 0) Mp = other.Mp;
            if (other.MaxMp != 0) MaxMp = other.MaxMp;
            if (other.Ailment.Length != 0) Ailment = other.Ailment;
            if (other.X != 0) X = other.X;
            if (other.Y != 0) Y = other.Y;
            if (other.MapId.Length != 0) MapId = other.MapId;
            if (other.Level != 0) Level = other.Level;
            if (other.TameSecs != 0) TameSecs = other.TameSecs;
            if (other.Exp != 0) Exp = other.Exp;
            if (other.ExpToNext != 0) ExpToNext = other.ExpToNext;
            // Unknown fields from both messages are combined rather than replaced.
            _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// ReadRawMessage hands the parsing work to InternalMergeFrom below.
        /// </summary>
        public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            // ReadTag returns 0 at the end of input, which ends the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 marks the end of a group, so reading stops and control returns to
                // whatever reader encloses this message.
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    // Any tag not listed lands here, including a known field number with an
                    // unexpected wire type; for example tag 26 (field 3, wire type 2) is stored as
                    // an unknown field and does not set Hp.
                    default: _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
                    // If a field appears more than once in the stream, the later value overwrites
                    // the earlier one.
                    case 8: Id = input.ReadUInt64(); break;
                    // String values pass through the property setters, so they go through the same
                    // null check as values set directly.
                    case 18: Name = input.ReadString(); break;
                    case 24: Hp = input.ReadInt32(); break;
                    case 32: MaxHp = input.ReadInt32(); break;
                    case 40: Mp = input.ReadInt32(); break;
                    case 48: MaxMp = input.ReadInt32(); break;
                    case 58: Ailment = input.ReadString(); break;
                    case 64: X = input.ReadInt32(); break;
                    case 72: Y = input.ReadInt32(); break;
                    case 82: MapId = input.ReadString(); break;
                    case 88: Level = input.ReadInt32(); break;
                    case 96: TameSecs = input.ReadInt32(); break;
                    case 104: Exp = input.ReadInt32(); break;
                    case 112: ExpToNext = input.ReadInt32(); break;
                }
            }
        }
    }
}
