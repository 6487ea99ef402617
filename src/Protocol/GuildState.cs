/*
 * Holds one guild's state as a protocol-buffers message and converts it to and from the binary
 * wire format with Google.Protobuf. It has twenty-five numbered fields: scalars, strings and eight
 * repeated lists. InternalWriteTo writes them in field-number order, CalculateSize measures them,
 * and InternalMergeFrom reads them back by sending each tag to its field and keeping any
 * unrecognised tag in _unknownFields. CalculateSize and InternalWriteTo must agree byte for byte,
 * because the library sizes its buffer before writing into it. Scalars equal to their default are
 * never written, so an absent field and a zero field read back the same.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
namespace MirNext.Protocol {
  /// <summary>
  /// The debugger shows each instance through ToString, so a watch window displays the JSON
  /// diagnostic text instead of the type name.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class GuildState : pb::IMessage<GuildState>
      , pb::IBufferMessage
  {
    /// <summary>
    /// This shared parser builds a fresh empty GuildState for each parse and fills it from the
    /// input, so parsing never changes an existing instance.
    /// </summary>
    private static readonly pb::MessageParser<GuildState> _parser = new pb::MessageParser<GuildState>(() => new GuildState());
    /// <summary>
    /// This stays null until InternalMergeFrom meets a tag it does not handle, and every use checks
    /// for null first. Keeping these bytes lets fields this type does not define pass through a
    /// read and a write unchanged.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Each codec holds the full tag for its field, (field number &lt;&lt; 3) | wire type. For
    /// example, 82 = (10 &lt;&lt; 3) | 2 for length-prefixed Members entries, and the same value
    /// appears as a case in InternalMergeFrom.
    /// </summary>
    private static readonly pb::FieldCodec<global::MirNext.Protocol.GuildMember> _repeated_members_codec
        = pb::FieldCodec.ForMessage(82, global::MirNext.Protocol.GuildMember.Parser);
    private static readonly pb::FieldCodec<global::MirNext.Protocol.GuildRank> _repeated_ranks_codec
        = pb::FieldCodec.ForMessage(90, global::MirNext.Protocol.GuildRank.Parser);
    private static readonly pb::FieldCodec<global::MirNext.Protocol.GuildLog> _repeated_logs_codec
        = pb::FieldCodec.ForMessage(98, global::MirNext.Protocol.GuildLog.Parser);
    private static readonly pb::FieldCodec<global::MirNext.Protocol.GuildChatLine> _repeated_chat_codec
        = pb::FieldCodec.ForMessage(106, global::MirNext.Protocol.GuildChatLine.Parser);
    private static readonly pb::FieldCodec<global::MirNext.Protocol.GuildNotice> _repeated_notices_codec
        = pb::FieldCodec.ForMessage(114, global::MirNext.Protocol.GuildNotice.Parser);
    private static readonly pb::FieldCodec<global::MirNext.Protocol.GuildRelation> _repeated_relations_codec
        = pb::FieldCodec.ForMessage(122, global::MirNext.Protocol.GuildRelation.Parser);
    /// <summary>
    /// Slots holds plain int32 values, so its codec uses tag 130 = (16 &lt;&lt; 3) | 2, the packed
    /// form in which all values share one length-prefixed block.
    /// </summary>
    private static readonly pb::FieldCodec<int> _repeated_slots_codec
        = pb::FieldCodec.ForInt32(130);
    private static readonly pb::FieldCodec<global::MirNext.Protocol.StorageItem> _repeated_items_codec
        = pb::FieldCodec.ForMessage(138, global::MirNext.Protocol.StorageItem.Parser);

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GuildState> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // The descriptor is looked up by position in the file's message list, so the index must
      // match the order of declaration there; an off-by-one would give reflection and JSON code
      // the wrong type.
      get { return global::MirNext.Protocol.GameReflection.Descriptor.MessageTypes[70]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GuildState() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GuildState(GuildState other) : this() {
      id_ = other.id_;
      name_ = other.name_;
      level_ = other.level_;
      gold_ = other.gold_;
      tax_ = other.tax_;
      myRank_ = other.myRank_;
      permissions_ = other.permissions_;
      allowInvites_ = other.allowInvites_;
      note_ = other.note_;
      members_ = other.members_.Clone();
      ranks_ = other.ranks_.Clone();
      logs_ = other.logs_.Clone();
      chat_ = other.chat_.Clone();
      notices_ = other.notices_.Clone();
      relations_ = other.relations_.Clone();
      slots_ = other.slots_.Clone();
      items_ = other.items_.Clone();
      buffName_ = other.buffName_;
      buffUntilUnix_ = other.buffUntilUnix_;
      nextLevelCost_ = other.nextLevelCost_;
      prompt_ = other.prompt_;
      inviteName_ = other.inviteName_;
      inviteGuild_ = other.inviteGuild_;
      xp_ = other.xp_;
      xpToNext_ = other.xpToNext_;
      // UnknownFieldSet.Clone is used instead of plain assignment, so the copy gets its own
      // unknown-field set rather than a shared one.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GuildState Clone() {
      return new GuildState(this);
    }

    /// <summary>
    /// Field numbers identify fields on the wire. Changing one stops data written under the old
    /// number from being read into this property, even though the C# name stays the same.
    /// </summary>
    public const int IdFieldNumber = 1;
    private long id_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long Id {
      get { return id_; }
      set {
        id_ = value;
      }
    }

    public const int NameFieldNumber = 2;
    /// <summary>
    /// Strings start as empty rather than null, so the Length checks in hashing, writing and
    /// merging never meet null, and an empty string means "not set".
    /// </summary>
    private string name_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Name {
      get { return name_; }
      set {
        // CheckNotNull throws ArgumentNullException for null, which keeps Name non-null so that
        // Equals, GetHashCode and InternalWriteTo can read Name.Length safely.
        name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int LevelFieldNumber = 3;
    private int level_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int Level {
      get { return level_; }
      set {
        level_ = value;
      }
    }

    public const int GoldFieldNumber = 4;
    private int gold_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int Gold {
      get { return gold_; }
      set {
        gold_ = value;
      }
    }

    public const int TaxFieldNumber = 5;
    private int tax_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int Tax {
      get { return tax_; }
      set {
        tax_ = value;
      }
    }

    public const int MyRankFieldNumber = 6;
    private string myRank_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string MyRank {
      get { return myRank_; }
      set {
        myRank_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int PermissionsFieldNumber = 7;
    /// <summary>
    /// Permissions is a plain int32 written as a varint; nothing here gives meaning to its bits or
    /// limits its range.
    /// </summary>
    private int permissions_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int Permissions {
      get { return permissions_; }
      set {
        permissions_ = value;
      }
    }

    public const int AllowInvitesFieldNumber = 8;
    private bool allowInvites_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool AllowInvites {
      get { return allowInvites_; }
      set {
        allowInvites_ = value;
      }
    }

    public const int NoteFieldNumber = 9;
    private string note_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Note {
      get { return note_; }
      set {
        note_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int MembersFieldNumber = 10;
    /// <summary>
    /// Repeated fields are read-only and have only a getter. Callers change the list in place, for
    /// example with Add or Clear, and can never replace it, so the write, size and merge code
    /// always works on this same instance.
    /// </summary>
    private readonly pbc::RepeatedField<global::MirNext.Protocol.GuildMember> members_ = new pbc::RepeatedField<global::MirNext.Protocol.GuildMember>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::MirNext.Protocol.GuildMember> Members {
      get { return members_; }
    }

    public const int RanksFieldNumber = 11;
    private readonly pbc::RepeatedField<global::MirNext.Protocol.GuildRank> ranks_ = new pbc::RepeatedField<global::MirNext.Protocol.GuildRank>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::MirNext.Protocol.GuildRank> Ranks {
      get { return ranks_; }
    }

    public const int LogsFieldNumber = 12;
    private readonly pbc::RepeatedField<global::MirNext.Protocol.GuildLog> logs_ = new pbc::RepeatedField<global::MirNext.Protocol.GuildLog>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::MirNext.Protocol.GuildLog> Logs {
      get { return logs_; }
    }

    public const int ChatFieldNumber = 13;
    private readonly pbc::RepeatedField<global::MirNext.Protocol.GuildChatLine> chat_ = new pbc::RepeatedField<global::MirNext.Protocol.GuildChatLine>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::MirNext.Protocol.GuildChatLine> Chat {
      get { return chat_; }
    }

    public const int NoticesFieldNumber = 14;
    private readonly pbc::RepeatedField<global::MirNext.Protocol.GuildNotice> notices_ = new pbc::RepeatedField<global::MirNext.Protocol.GuildNotice>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::MirNext.Protocol.GuildNotice> Notices {
      get { return notices_; }
    }

    public const int RelationsFieldNumber = 15;
    private readonly pbc::RepeatedField<global::MirNext.Protocol.GuildRelation> relations_ = new pbc::RepeatedField<global::MirNext.Protocol.GuildRelation>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::MirNext.Protocol.GuildRelation> Relations {
      get { return relations_; }
    }

    public const int SlotsFieldNumber = 16;
    /// <summary>
    /// _repeated_slots_codec writes these values packed, but InternalMergeFrom also accepts the
    /// unpacked form with one value per tag.
    /// </summary>
    private readonly pbc::RepeatedField<int> slots_ = new pbc::RepeatedField<int>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<int> Slots {
      get { return slots_; }
    }

    public const int ItemsFieldNumber = 17;
    private readonly pbc::RepeatedField<global::MirNext.Protocol.StorageItem> items_ = new pbc::RepeatedField<global::MirNext.Protocol.StorageItem>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::MirNext.Protocol.StorageItem> Items {
      get { return items_; }
    }

    public const int BuffNameFieldNumber = 18;
    /// <summary>
    /// BuffName is field 18, which is above 15, so its tag takes two varint bytes when written and
    /// two bytes in CalculateSize.
    /// </summary>
    private string buffName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string BuffName {
      get { return buffName_; }
      set {
        buffName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int BuffUntilUnixFieldNumber = 19;
    /// <summary>
    /// This is stored as int64 and written as a varint, so any long value, negative ones included,
    /// reads back exactly.
    /// </summary>
    private long buffUntilUnix_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long BuffUntilUnix {
      get { return buffUntilUnix_; }
      set {
        buffUntilUnix_ = value;
      }
    }

    public const int NextLevelCostFieldNumber = 20;
    private int nextLevelCost_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int NextLevelCost {
      get { return nextLevelCost_; }
      set {
        nextLevelCost_ = value;
      }
    }

    public const int PromptFieldNumber = 21;
    private string prompt_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Prompt {
      get { return prompt_; }
      set {
        prompt_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int InviteNameFieldNumber = 22;
    private string inviteName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string InviteName {
      get { return inviteName_; }
      set {
        inviteName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int InviteGuildFieldNumber = 23;
    private long inviteGuild_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long InviteGuild {
      get { return inviteGuild_; }
      set {
        inviteGuild_ = value;
      }
    }

    public const int XpFieldNumber = 24;
    private long xp_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long Xp {
      get { return xp_; }
      set {
        xp_ = value;
      }
    }

    public const int XpToNextFieldNumber = 25;
    private long xpToNext_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long XpToNext {
      get { return xpToNext_; }
      set {
        xpToNext_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // Casting with "as" turns any argument that is not a GuildState into null, and the typed
      // overload answers null with false.
      return Equals(other as GuildState);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GuildState other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // Comparing an instance with itself returns true before any field is read.
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Fields are compared in field-number order, and the first difference returns false. Strings
      // use ==, which is ordinal, so "Rank" and "rank" differ.
      if (Id != other.Id) return false;
      if (Name != other.Name) return false;
      if (Level != other.Level) return false;
      if (Gold != other.Gold) return false;
      if (Tax != other.Tax) return false;
      if (MyRank != other.MyRank) return false;
      if (Permissions != other.Permissions) return false;
      if (AllowInvites != other.AllowInvites) return false;
      if (Note != other.Note) return false;
      // RepeatedField.Equals compares counts and then elements pairwise in order, so the same
      // members listed in a different order make two states unequal.
      if(!members_.Equals(other.members_)) return false;
      if(!ranks_.Equals(other.ranks_)) return false;
      if(!logs_.Equals(other.logs_)) return false;
      if(!chat_.Equals(other.chat_)) return false;
      if(!notices_.Equals(other.notices_)) return false;
      if(!relations_.Equals(other.relations_)) return false;
      if(!slots_.Equals(other.slots_)) return false;
      if(!items_.Equals(other.items_)) return false;
      if (BuffName != other.BuffName) return false;
      if (BuffUntilUnix != other.BuffUntilUnix) return false;
      if (NextLevelCost != other.NextLevelCost) return false;
      if (Prompt != other.Prompt) return false;
      if (InviteName != other.InviteName) return false;
      if (InviteGuild != other.InviteGuild) return false;
      if (Xp != other.Xp) return false;
      if (XpToNext != other.XpToNext) return false;
      // The static object.Equals is used because either side's unknown-field set may be null; two
      // nulls count as equal, and null against a non-null set does not.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // The hash starts at 1 and XORs in each field's hash, skipping defaults so that fields equal
      // under Equals hash alike. XOR lets equal contributions cancel: with Level = 5 and Gold = 5,
      // each XORs in 5 (the hash of the int 5), which leaves hash at 1.
      int hash = 1;
      if (Id != 0L) hash ^= Id.GetHashCode();
      if (Name.Length != 0) hash ^= Name.GetHashCode();
      if (Level != 0) hash ^= Level.GetHashCode();
      if (Gold != 0) hash ^= Gold.GetHashCode();
      if (Tax != 0) hash ^= Tax.GetHashCode();
      if (MyRank.Length != 0) hash ^= MyRank.GetHashCode();
      if (Permissions != 0) hash ^= Permissions.GetHashCode();
      if (AllowInvites != false) hash ^= AllowInvites.GetHashCode();
      if (Note.Length != 0) hash ^= Note.GetHashCode();
      hash ^= members_.GetHashCode();
      hash ^= ranks_.GetHashCode();
      hash ^= logs_.GetHashCode();
      hash ^= chat_.GetHashCode();
      hash ^= notices_.GetHashCode();
      hash ^= relations_.GetHashCode();
      hash ^= slots_.GetHashCode();
      hash ^= items_.GetHashCode();
      if (BuffName.Length != 0) hash ^= BuffName.GetHashCode();
      if (BuffUntilUnix != 0L) hash ^= BuffUntilUnix.GetHashCode();
      if (NextLevelCost != 0) hash ^= NextLevelCost.GetHashCode();
      if (Prompt.Length != 0) hash ^= Prompt.GetHashCode();
      if (InviteName.Length != 0) hash ^= InviteName.GetHashCode();
      if (InviteGuild != 0L) hash ^= InviteGuild.GetHashCode();
      if (Xp != 0L) hash ^= Xp.GetHashCode();
      if (XpToNext != 0L) hash ^= XpToNext.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // The JSON here is for logs and the debugger display. Under the standard proto3 JSON
      // mapping, int64 fields such as Id and Xp appear as quoted strings.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage passes the stream to InternalWriteTo below, so both writing paths produce
      // the same bytes.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each scalar is written only when it differs from its default. The tag byte is (field
      // number << 3) | wire type: for example, 8 = (1 << 3) | 0 for the varint Id and 18 = (2 <<
      // 3) | 2 for the length-prefixed Name.
      if (Id != 0L) {
        output.WriteRawTag(8);
        output.WriteInt64(Id);
      }
      if (Name.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Name);
      }
      if (Level != 0) {
        output.WriteRawTag(24);
        output.WriteInt32(Level);
      }
      if (Gold != 0) {
        output.WriteRawTag(32);
        output.WriteInt32(Gold);
      }
      if (Tax != 0) {
        output.WriteRawTag(40);
        output.WriteInt32(Tax);
      }
      if (MyRank.Length != 0) {
        output.WriteRawTag(50);
        output.WriteString(MyRank);
      }
      if (Permissions != 0) {
        output.WriteRawTag(56);
        output.WriteInt32(Permissions);
      }
      if (AllowInvites != false) {
        output.WriteRawTag(64);
        output.WriteBool(AllowInvites);
      }
      if (Note.Length != 0) {
        output.WriteRawTag(74);
        output.WriteString(Note);
      }
      // Each message list writes one tagged, length-prefixed entry per element through its codec,
      // and an empty list writes nothing at all.
      members_.WriteTo(ref output, _repeated_members_codec);
      ranks_.WriteTo(ref output, _repeated_ranks_codec);
      logs_.WriteTo(ref output, _repeated_logs_codec);
      chat_.WriteTo(ref output, _repeated_chat_codec);
      notices_.WriteTo(ref output, _repeated_notices_codec);
      relations_.WriteTo(ref output, _repeated_relations_codec);
      // Slots is written packed: one two-byte tag, one length, then the values back to back. So
      // [1, 2, 3] costs 2 + 1 + 3 = 6 bytes.
      slots_.WriteTo(ref output, _repeated_slots_codec);
      items_.WriteTo(ref output, _repeated_items_codec);
      if (BuffName.Length != 0) {
        // Tags for fields 16 and up are two-byte varints. 146 = (18 << 3) | 2 is encoded as 0x92
        // 0x01, which is passed here as the pair 146, 1.
        output.WriteRawTag(146, 1);
        output.WriteString(BuffName);
      }
      if (BuffUntilUnix != 0L) {
        output.WriteRawTag(152, 1);
        output.WriteInt64(BuffUntilUnix);
      }
      if (NextLevelCost != 0) {
        output.WriteRawTag(160, 1);
        output.WriteInt32(NextLevelCost);
      }
      if (Prompt.Length != 0) {
        output.WriteRawTag(170, 1);
        output.WriteString(Prompt);
      }
      if (InviteName.Length != 0) {
        output.WriteRawTag(178, 1);
        output.WriteString(InviteName);
      }
      if (InviteGuild != 0L) {
        output.WriteRawTag(184, 1);
        output.WriteInt64(InviteGuild);
      }
      if (Xp != 0L) {
        output.WriteRawTag(192, 1);
        output.WriteInt64(Xp);
      }
      if (XpToNext != 0L) {
        output.WriteRawTag(200, 1);
        output.WriteInt64(XpToNext);
      }
      // Unknown fields are written last, exactly as they were read, so data from fields this type
      // does not define survives a read and write.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // This must match InternalWriteTo byte for byte. Each constant is the tag length: 1 for
      // fields 1 to 15 and 2 for fields 18 to 25. For example, Level = 300 needs a two-byte varint
      // because 300 is 128 or more, so it adds 1 + 2 = 3.
      int size = 0;
      if (Id != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Id);
      }
      if (Name.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
      }
      if (Level != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Level);
      }
      if (Gold != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Gold);
      }
      // A negative int32 is sign-extended to a ten-byte varint, so Tax = -1 costs 1 + 10 = 11
      // bytes.
      if (Tax != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Tax);
      }
      if (MyRank.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(MyRank);
      }
      if (Permissions != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Permissions);
      }
      if (AllowInvites != false) {
        // A bool is always a single varint byte, so a true AllowInvites costs 1 tag byte plus 1
        // value byte and needs no size call.
        size += 1 + 1;
      }
      if (Note.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Note);
      }
      // Each list's size comes from the same codec used for writing, so it includes every
      // element's tag and, for messages, its length prefix.
      size += members_.CalculateSize(_repeated_members_codec);
      size += ranks_.CalculateSize(_repeated_ranks_codec);
      size += logs_.CalculateSize(_repeated_logs_codec);
      size += chat_.CalculateSize(_repeated_chat_codec);
      size += notices_.CalculateSize(_repeated_notices_codec);
      size += relations_.CalculateSize(_repeated_relations_codec);
      size += slots_.CalculateSize(_repeated_slots_codec);
      size += items_.CalculateSize(_repeated_items_codec);
      if (BuffName.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(BuffName);
      }
      if (BuffUntilUnix != 0L) {
        size += 2 + pb::CodedOutputStream.ComputeInt64Size(BuffUntilUnix);
      }
      if (NextLevelCost != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(NextLevelCost);
      }
      if (Prompt.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(Prompt);
      }
      if (InviteName.Length != 0) {
        size += 2 + pb::CodedOutputStream.ComputeStringSize(InviteName);
      }
      if (InviteGuild != 0L) {
        size += 2 + pb::CodedOutputStream.ComputeInt64Size(InviteGuild);
      }
      if (Xp != 0L) {
        size += 2 + pb::CodedOutputStream.ComputeInt64Size(Xp);
      }
      if (XpToNext != 0L) {
        size += 2 + pb::CodedOutputStream.ComputeInt64Size(XpToNext);
      }
      // This adds the bytes that InternalWriteTo copies out of _unknownFields, keeping the two
      // methods in agreement.
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GuildState other) {
      // A null source is ignored rather than rejected, so merging null leaves this message
      // unchanged.
      if (other == null) {
        return;
      }
      // Scalars and strings are copied only when the source holds a non-default value. A merge can
      // set Gold to 50 but can never reset it to 0, or a string to "", or a bool to false; to
      // clear a field, assign it directly.
      if (other.Id != 0L) {
        Id = other.Id;
      }
      if (other.Name.Length != 0) {
        Name = other.Name;
      }
      if (other.Level != 0) {
        Level = other.Level;
      }
      if (other.Gold != 0) {
        Gold = other.Gold;
      }
      if (other.Tax != 0) {
        Tax = other.Tax;
      }
      if (other.MyRank.Length != 0) {
        MyRank = other.MyRank;
      }
      if (other.Permissions != 0) {
        Permissions = other.Permissions;
      }
      if (other.AllowInvites != false) {
        AllowInvites = other.AllowInvites;
      }
      if (other.Note.Length != 0) {
        Note = other.Note;
      }
      // Lists are appended, not replaced. Merging a source with 2 members into a state with 3
      // gives 5, and merging the same source twice adds its entries twice.
      members_.Add(other.members_);
      ranks_.Add(other.ranks_);
      logs_.Add(other.logs_);
      chat_.Add(other.chat_);
      notices_.Add(other.notices_);
      relations_.Add(other.relations_);
      slots_.Add(other.slots_);
      items_.Add(other.items_);
      if (other.BuffName.Length != 0) {
        BuffName = other.BuffName;
      }
      if (other.BuffUntilUnix != 0L) {
        BuffUntilUnix = other.BuffUntilUnix;
      }
      if (other.NextLevelCost != 0) {
        NextLevelCost = other.NextLevelCost;
      }
      if (other.Prompt.Length != 0) {
        Prompt = other.Prompt;
      }
      if (other.InviteName.Length != 0) {
        InviteName = other.InviteName;
      }
      if (other.InviteGuild != 0L) {
        InviteGuild = other.InviteGuild;
      }
      if (other.Xp != 0L) {
        Xp = other.Xp;
      }
      if (other.XpToNext != 0L) {
        XpToNext = other.XpToNext;
      }
      // Unknown fields from both sides are combined, so neither side's unrecognised data is lost.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage runs InternalMergeFrom, so reading into a state that already has data
      // merges into it: later scalars overwrite earlier ones and lists grow.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current length limit, which ends the
      // loop. Tags for fields 16 and up come back as their full decoded value, so each is a single
      // case such as 146.
      while ((tag = input.ReadTag()) != 0) {
        // The low three bits of a tag are the wire type. Stopping here keeps every field read so
        // far.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Any tag not listed, including a known field number with an unexpected wire type, is
            // kept in _unknownFields rather than dropped, and InternalWriteTo writes it back out.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // A scalar that appears more than once in the input keeps the last value read.
          case 8: {
            Id = input.ReadInt64();
            break;
          }
          case 18: {
            Name = input.ReadString();
            break;
          }
          case 24: {
            Level = input.ReadInt32();
            break;
          }
          case 32: {
            Gold = input.ReadInt32();
            break;
          }
          case 40: {
            Tax = input.ReadInt32();
            break;
          }
          case 50: {
            MyRank = input.ReadString();
            break;
          }
          case 56: {
            Permissions = input.ReadInt32();
            break;
          }
          case 64: {
            AllowInvites = input.ReadBool();
            break;
          }
          case 74: {
            Note = input.ReadString();
            break;
          }
          case 82: {
            // Each occurrence of a message tag adds one element, so entries for the same list can
            // be spread across the input and still accumulate.
            members_.AddEntriesFrom(ref input, _repeated_members_codec);
            break;
          }
          case 90: {
            ranks_.AddEntriesFrom(ref input, _repeated_ranks_codec);
            break;
          }
          case 98: {
            logs_.AddEntriesFrom(ref input, _repeated_logs_codec);
            break;
          }
          case 106: {
            chat_.AddEntriesFrom(ref input, _repeated_chat_codec);
            break;
          }
          case 114: {
            notices_.AddEntriesFrom(ref input, _repeated_notices_codec);
            break;
          }
          case 122: {
            relations_.AddEntriesFrom(ref input, _repeated_relations_codec);
            break;
          }
          // 128 = (16 << 3) | 0 is a single unpacked varint, and 130 = (16 << 3) | 2 is a packed
          // block. Both forms are accepted, so a sender may use either.
          case 128:
          case 130: {
            slots_.AddEntriesFrom(ref input, _repeated_slots_codec);
            break;
          }
          case 138: {
            items_.AddEntriesFrom(ref input, _repeated_items_codec);
            break;
          }
          // This matches the decoded two-byte tag 146 that InternalWriteTo emits as the pair 146,
          // 1 for BuffName.
          case 146: {
            BuffName = input.ReadString();
            break;
          }
          case 152: {
            BuffUntilUnix = input.ReadInt64();
            break;
          }
          case 160: {
            NextLevelCost = input.ReadInt32();
            break;
          }
          case 170: {
            Prompt = input.ReadString();
            break;
          }
          case 178: {
            InviteName = input.ReadString();
            break;
          }
          case 184: {
            InviteGuild = input.ReadInt64();
            break;
          }
          case 192: {
            Xp = input.ReadInt64();
            break;
          }
          // XpToNext is read as a signed int64 like Xp, so any value the sender wrote, negative
          // values included, is stored as it is.
          case 200: {
            XpToNext = input.ReadInt64();
            break;
          }
        }
      }
    }
  }

}
