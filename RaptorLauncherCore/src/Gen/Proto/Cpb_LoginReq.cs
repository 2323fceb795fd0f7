/*
 * Holds the fields of a login request as a Protocol Buffers message and converts it to and from
 * the binary wire format. Each of the twenty fields tracks whether it was set: string and byte
 * fields by a non-null backing value, the two integer fields by bits in a shared mask. Every
 * getter falls back to a default value when its field is unset. Writing goes through WriteTo,
 * which hands the message to the library and comes back into InternalWriteTo, and CalculateSize
 * adds up the same tags and values that InternalWriteTo emits. Parsing goes through Parser or
 * MergeFrom and reaches InternalMergeFrom, which routes each recognised tag to a property setter
 * and keeps anything else as unknown fields that are written back out later.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace Raptor.Launcher.Core.Gen.Proto {
    /// <summary>
    /// Copying, equality, hashing, writing, sizing and merging each walk the same twenty properties
    /// one by one, so a field added here must be added in the copy constructor, Equals,
    /// GetHashCode, InternalWriteTo, CalculateSize and both MergeFrom paths together. The debugger
    /// display shows the ToString JSON without surrounding quotes.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class Cpb_LoginReq : pb::IMessage<Cpb_LoginReq>
    , pb::IBufferMessage {
        /// <summary>
        /// One parser is shared by all callers; its factory builds a new empty message for each
        /// parse, which InternalMergeFrom then fills.
        /// </summary>
        static readonly pb::MessageParser<Cpb_LoginReq> _parser = new pb::MessageParser<Cpb_LoginReq>(() => new Cpb_LoginReq());
        /// <summary>
        /// Holds fields whose tag matches no case in InternalMergeFrom; it stays null until the
        /// first such field, and the writer, the size count and the hash code skip it while it is
        /// null.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// Presence mask for the two integer fields, which cannot use null as an unset marker: bit
        /// value 1 marks Channel as set and bit value 2 marks Language. No other bit is read
        /// anywhere in this class.
        /// </summary>
        private int _hasBits0;

        /// <summary>
        /// Values the getters return while a field is unset, so callers never see null for strings
        /// or bytes and see 0 for the integers; being static readonly, each default is a single
        /// instance shared by every message.
        /// </summary>
        private static readonly string AccountDefaultValue = "";
        private static readonly string PasswordDefaultValue = "";
        private static readonly string ConfirmPasswordDefaultValue = "";
        private static readonly string NameDefaultValue = "";
        private static readonly int ChannelDefaultValue = 0;
        private static readonly pb::ByteString HeadImgDefaultValue = pb::ByteString.Empty;
        private static readonly string DeviceIDDefaultValue = "";
        private static readonly string MacAddrDefaultValue = "";
        private static readonly string VertifycodeDefaultValue = "";
        private static readonly string VersionDefaultValue = "";
        private static readonly string AssetMd5DefaultValue = "";
        private static readonly string GPUDefaultValue = "";
        private static readonly string CPUDefaultValue = "";
        private static readonly string MemoryDefaultValue = "";
        private static readonly string ComputerSystemDefaultValue = "";
        private static readonly string MainboardDefaultValue = "";
        private static readonly string RegisterCodeDefaultValue = "";
        private static readonly int LanguageDefaultValue = 0;
        private static readonly string SignatureDefaultValue = "";
        private static readonly string WxTokenDefaultValue = "";

        #region Properties

        /// <summary>
        /// 用于解析二进制消息的解析器。
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<Cpb_LoginReq> Parser { get { return _parser; } }

        /// <summary>
        /// 用于反射和元数据的链接。
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
            // Looks the descriptor up by position rather than by name: it is the entry at index 3
            // of the message types registered in the reflection class's file descriptor.
            get { return global::Raptor.Launcher.Core.Gen.Proto.CpbGenReflection.Descriptor.MessageTypes[3]; }
        }

        /// <summary>
        /// Explicit interface member, so code that holds this message as the general IMessage type
        /// reaches the same static descriptor.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
            get { return Descriptor; }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Leaves every field unset: strings and bytes null, the presence mask zero, and no unknown
        /// fields.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Cpb_LoginReq() {
        }

        /// <summary>
        /// Copy constructor behind Clone. Strings and ByteString values are immutable, so the copy
        /// can share their references with the source message.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Cpb_LoginReq(Cpb_LoginReq other) : this() {
            // Copying the whole mask carries over the presence of Channel and Language together
            // with their values; without it the copy would report both as unset and read them as
            // 0.
            _hasBits0 = other._hasBits0;
            account_ = other.account_;
            password_ = other.password_;
            confirmPassword_ = other.confirmPassword_;
            name_ = other.name_;
            channel_ = other.channel_;
            headImg_ = other.headImg_;
            deviceID_ = other.deviceID_;
            macAddr_ = other.macAddr_;
            vertifycode_ = other.vertifycode_;
            version_ = other.version_;
            assetMd5_ = other.assetMd5_;
            gPU_ = other.gPU_;
            cPU_ = other.cPU_;
            memory_ = other.memory_;
            computerSystem_ = other.computerSystem_;
            mainboard_ = other.mainboard_;
            registerCode_ = other.registerCode_;
            language_ = other.language_;
            signature_ = other.signature_;
            wxToken_ = other.wxToken_;
            // The unknown field set goes through UnknownFieldSet.Clone instead of being assigned
            // directly, unlike the immutable strings above.
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        /// <summary>
        /// Returns a new message with the same set fields, values and unknown fields, built by the
        /// copy constructor.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Cpb_LoginReq Clone() {
            return new Cpb_LoginReq(this);
        }

        #endregion Constructors

        /// <summary>Field number for the "Account" field.</summary>
        public const int AccountFieldNumber = 1;
        /// <summary>
        /// Null means Account is unset; the setter never stores null, so only a fresh instance, a
        /// copy of an unset source or ClearAccount leaves it null.
        /// </summary>
        private string account_;
        /// <summary>
        /// 登录账号
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Account {
            // An unset Account reads as the empty string, so this getter cannot tell unset from
            // set-to-empty; HasAccount makes that difference.
            get { return account_ ?? AccountDefaultValue; }
            set {
                // CheckNotNull throws on a null value instead of storing it, which keeps null
                // reserved for the unset state; ClearAccount is the way to unset.
                account_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "Account" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasAccount {
            // True after any assignment, including of an empty string; this flag, not the value,
            // decides whether the field is written, sized, hashed and merged.
            get { return account_ != null; }
        }
        /// <summary>Clears the value of the "Account" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearAccount() {
            // After this the field is left out of serialization and Account reads as the empty
            // string again.
            account_ = null;
        }

        /// <summary>Field number for the "Password" field.</summary>
        public const int PasswordFieldNumber = 2;
        /// <summary>
        /// Null while Password is unset; InternalWriteTo writes it under field number 2 only when
        /// HasPassword is true.
        /// </summary>
        private string password_;
        /// <summary>
        /// 登录密码
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Password {
            get { return password_ ?? PasswordDefaultValue; }
            set {
                // Assigning an empty string still marks the field as set, so an empty password is
                // written as tag 18 followed by a zero length byte.
                password_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "Password" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasPassword {
            get { return password_ != null; }
        }
        /// <summary>Clears the value of the "Password" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearPassword() {
            password_ = null;
        }

        /// <summary>Field number for the "ConfirmPassword" field.</summary>
        public const int ConfirmPasswordFieldNumber = 3;
        /// <summary>
        /// Stored and serialized independently of password_; nothing in this class compares or
        /// links the two values.
        /// </summary>
        private string confirmPassword_;
        /// <summary>
        /// 确认密码
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string ConfirmPassword {
            get { return confirmPassword_ ?? ConfirmPasswordDefaultValue; }
            set {
                confirmPassword_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "ConfirmPassword" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasConfirmPassword {
            get { return confirmPassword_ != null; }
        }
        /// <summary>Clears the value of the "ConfirmPassword" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearConfirmPassword() {
            confirmPassword_ = null;
        }

        /// <summary>Field number for the "Name" field.</summary>
        public const int NameFieldNumber = 4;
        /// <summary>
        /// Field number 4; like the other strings, its setter never stores null and its getter
        /// never returns it.
        /// </summary>
        private string name_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Name {
            get { return name_ ?? NameDefaultValue; }
            set {
                name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "Name" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasName {
            get { return name_ != null; }
        }
        /// <summary>Clears the value of the "Name" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearName() {
            name_ = null;
        }

        /// <summary>Field number for the "Channel" field.</summary>
        public const int ChannelFieldNumber = 5;
        /// <summary>
        /// Backing value for Channel; its presence lives in bit value 1 of _hasBits0, not in this
        /// field, so a stored number can linger after ClearChannel without being visible.
        /// </summary>
        private int channel_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int Channel {
            // Returns the stored value only when bit 1 is set and 0 otherwise, so an unset Channel
            // and one set to 0 both read as 0; only HasChannel separates them.
            get { if ((_hasBits0 & 1) != 0) { return channel_; } else { return ChannelDefaultValue; } }
            set {
                // Setting the bit is what makes any value, including 0, count as present and get
                // written out.
                _hasBits0 |= 1;
                channel_ = value;
            }
        }
        /// <summary>Gets whether the "Channel" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasChannel {
            // Masks out every bit but the Channel bit, so the Language bit does not affect the
            // result.
            get { return (_hasBits0 & 1) != 0; }
        }
        /// <summary>Clears the value of the "Channel" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearChannel() {
            // Clears only the Channel bit: a mask of 3 (both set) becomes 2, leaving Language
            // present. channel_ keeps its old number, but the getter no longer returns it.
            _hasBits0 &= ~1;
        }

        /// <summary>Field number for the "HeadImg" field.</summary>
        public const int HeadImgFieldNumber = 6;
        /// <summary>
        /// Binary data held as an immutable ByteString; null means unset, and the unset default is
        /// ByteString.Empty, a zero-length value.
        /// </summary>
        private pb::ByteString headImg_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pb::ByteString HeadImg {
            get { return headImg_ ?? HeadImgDefaultValue; }
            set {
                // Rejects null like the string setters; an empty ByteString counts as set and is
                // written as tag 50 with a zero length.
                headImg_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "HeadImg" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasHeadImg {
            get { return headImg_ != null; }
        }
        /// <summary>Clears the value of the "HeadImg" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearHeadImg() {
            // Unset again: HeadImg reads as ByteString.Empty and nothing is written for field 6.
            headImg_ = null;
        }

        /// <summary>Field number for the "DeviceID" field.</summary>
        public const int DeviceIDFieldNumber = 7;
        /// <summary>
        /// Field number 7, written under tag 58, that is 7 × 8 + 2.
        /// </summary>
        private string deviceID_;
        /// <summary>
        /// 设备唯一标识
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string DeviceID {
            get { return deviceID_ ?? DeviceIDDefaultValue; }
            set {
                deviceID_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "DeviceID" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasDeviceID {
            get { return deviceID_ != null; }
        }
        /// <summary>Clears the value of the "DeviceID" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearDeviceID() {
            deviceID_ = null;
        }

        /// <summary>Field number for the "MacAddr" field.</summary>
        public const int MacAddrFieldNumber = 8;
        /// <summary>
        /// Any non-null string is accepted and stored as is; this class applies no format check to
        /// it.
        /// </summary>
        private string macAddr_;
        /// <summary>
        /// Mac地址
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string MacAddr {
            get { return macAddr_ ?? MacAddrDefaultValue; }
            set {
                macAddr_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "MacAddr" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasMacAddr {
            get { return macAddr_ != null; }
        }
        /// <summary>Clears the value of the "MacAddr" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearMacAddr() {
            macAddr_ = null;
        }

        /// <summary>Field number for the "Vertifycode" field.</summary>
        public const int VertifycodeFieldNumber = 9;
        /// <summary>
        /// Field number 9, written under tag 74 (9 × 8 + 2).
        /// </summary>
        private string vertifycode_;
        /// <summary>
        /// 验证码
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Vertifycode {
            get { return vertifycode_ ?? VertifycodeDefaultValue; }
            set {
                vertifycode_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "Vertifycode" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasVertifycode {
            get { return vertifycode_ != null; }
        }
        /// <summary>Clears the value of the "Vertifycode" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearVertifycode() {
            vertifycode_ = null;
        }

        /// <summary>Field number for the "Version" field.</summary>
        public const int VersionFieldNumber = 10;
        /// <summary>
        /// Field number 10, tag 82 (10 × 8 + 2); the value is kept as text, and Equals compares it
        /// character by character.
        /// </summary>
        private string version_;
        /// <summary>
        /// 客户端大厅版本号
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Version {
            get { return version_ ?? VersionDefaultValue; }
            set {
                version_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "Version" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasVersion {
            get { return version_ != null; }
        }
        /// <summary>Clears the value of the "Version" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearVersion() {
            version_ = null;
        }

        /// <summary>Field number for the "AssetMd5" field.</summary>
        public const int AssetMd5FieldNumber = 11;
        /// <summary>
        /// Held as a plain string; this class checks neither its length nor its characters.
        /// </summary>
        private string assetMd5_;
        /// <summary>
        /// 客户端资源版本号
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string AssetMd5 {
            get { return assetMd5_ ?? AssetMd5DefaultValue; }
            set {
                assetMd5_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "AssetMd5" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasAssetMd5 {
            get { return assetMd5_ != null; }
        }
        /// <summary>Clears the value of the "AssetMd5" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearAssetMd5() {
            assetMd5_ = null;
        }

        /// <summary>Field number for the "GPU" field.</summary>
        public const int GPUFieldNumber = 12;
        private string gPU_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string GPU {
            get { return gPU_ ?? GPUDefaultValue; }
            set {
                gPU_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "GPU" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasGPU {
            get { return gPU_ != null; }
        }
        /// <summary>Clears the value of the "GPU" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearGPU() {
            gPU_ = null;
        }

        /// <summary>Field number for the "CPU" field.</summary>
        public const int CPUFieldNumber = 13;
        private string cPU_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string CPU {
            get { return cPU_ ?? CPUDefaultValue; }
            set {
                cPU_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "CPU" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasCPU {
            get { return cPU_ != null; }
        }
        /// <summary>Clears the value of the "CPU" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearCPU() {
            cPU_ = null;
        }

        /// <summary>Field number for the "Memory" field.</summary>
        public const int MemoryFieldNumber = 14;
        /// <summary>
        /// Held as text rather than as a number, so it is written length-prefixed like the other
        /// strings.
        /// </summary>
        private string memory_;
        /// <summary>
        /// 内存
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Memory {
            get { return memory_ ?? MemoryDefaultValue; }
            set {
                memory_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "Memory" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasMemory {
            get { return memory_ != null; }
        }
        /// <summary>Clears the value of the "Memory" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearMemory() {
            memory_ = null;
        }

        /// <summary>Field number for the "ComputerSystem" field.</summary>
        public const int ComputerSystemFieldNumber = 15;
        /// <summary>
        /// Field number 15 is the highest whose tag, 122, fits in one byte; this is why
        /// CalculateSize adds 1 for fields up to here and 2 from Mainboard onwards.
        /// </summary>
        private string computerSystem_;
        /// <summary>
        /// 电脑系统
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string ComputerSystem {
            get { return computerSystem_ ?? ComputerSystemDefaultValue; }
            set {
                computerSystem_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "ComputerSystem" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasComputerSystem {
            get { return computerSystem_ != null; }
        }
        /// <summary>Clears the value of the "ComputerSystem" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearComputerSystem() {
            computerSystem_ = null;
        }

        /// <summary>Field number for the "Mainboard" field.</summary>
        public const int MainboardFieldNumber = 16;
        /// <summary>
        /// Field number 16: its tag, 16 × 8 + 2 = 130, is above 127, so as a varint it takes two
        /// bytes, 130 and 1.
        /// </summary>
        private string mainboard_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Mainboard {
            get { return mainboard_ ?? MainboardDefaultValue; }
            set {
                mainboard_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "Mainboard" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasMainboard {
            get { return mainboard_ != null; }
        }
        /// <summary>Clears the value of the "Mainboard" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearMainboard() {
            mainboard_ = null;
        }

        /// <summary>Field number for the "RegisterCode" field.</summary>
        public const int RegisterCodeFieldNumber = 17;
        /// <summary>
        /// Field number 17, tag 138 (17 × 8 + 2), written as the two bytes 138, 1.
        /// </summary>
        private string registerCode_;
        /// <summary>
        /// 邀请码
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string RegisterCode {
            get { return registerCode_ ?? RegisterCodeDefaultValue; }
            set {
                registerCode_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "RegisterCode" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasRegisterCode {
            get { return registerCode_ != null; }
        }
        /// <summary>Clears the value of the "RegisterCode" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearRegisterCode() {
            registerCode_ = null;
        }

        /// <summary>Field number for the "Language" field.</summary>
        public const int LanguageFieldNumber = 18;
        /// <summary>
        /// Second integer field, tracked by bit value 2 of _hasBits0 instead of by null.
        /// </summary>
        private int language_;
        /// <summary>
        /// 语言
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int Language {
            // Returns 0 unless bit 2 is set; for example, with _hasBits0 equal to 1, only Channel
            // is present and Language reads 0.
            get { if ((_hasBits0 & 2) != 0) { return language_; } else { return LanguageDefaultValue; } }
            set {
                _hasBits0 |= 2;
                language_ = value;
            }
        }
        /// <summary>Gets whether the "Language" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasLanguage {
            get { return (_hasBits0 & 2) != 0; }
        }
        /// <summary>Clears the value of the "Language" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearLanguage() {
            // Clears only bit 2; ~2 keeps every other bit, so Channel's presence survives.
            _hasBits0 &= ~2;
        }

        /// <summary>Field number for the "Signature" field.</summary>
        public const int SignatureFieldNumber = 19;
        /// <summary>
        /// Field number 19, tag 154 (19 × 8 + 2), written as the bytes 154, 1.
        /// </summary>
        private string signature_;
        /// <summary>
        /// 签名
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Signature {
            get { return signature_ ?? SignatureDefaultValue; }
            set {
                signature_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "Signature" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasSignature {
            get { return signature_ != null; }
        }
        /// <summary>Clears the value of the "Signature" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearSignature() {
            signature_ = null;
        }

        /// <summary>Field number for the "WxToken" field.</summary>
        public const int WxTokenFieldNumber = 20;
        /// <summary>
        /// Field number 20, the last one; tag 162 (20 × 8 + 2), written as the bytes 162, 1.
        /// </summary>
        private string wxToken_;
        /// <summary>
        /// 微信令牌
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string WxToken {
            get { return wxToken_ ?? WxTokenDefaultValue; }
            set {
                wxToken_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "WxToken" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasWxToken {
            get { return wxToken_ != null; }
        }
        /// <summary>Clears the value of the "WxToken" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearWxToken() {
            wxToken_ = null;
        }

        /// <summary>
        /// Routes any object through the typed overload; a null or an object of another type
        /// becomes null there and yields false.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as Cpb_LoginReq);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(Cpb_LoginReq other) {
            // A null argument is never equal, not even to an empty message.
            if (ReferenceEquals(other, null)) {
                return false;
            }
            // The same instance skips the field-by-field checks.
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // Compares through the getters, so an unset field compares as its default value;
            // string == compares content ordinally.
            if (Account != other.Account) return false;
            if (Password != other.Password) return false;
            if (ConfirmPassword != other.ConfirmPassword) return false;
            if (Name != other.Name) return false;
            if (Channel != other.Channel) return false;
            // ByteString's == operator compares content, so two separately read images with the
            // same bytes count as equal.
            if (HeadImg != other.HeadImg) return false;
            if (DeviceID != other.DeviceID) return false;
            if (MacAddr != other.MacAddr) return false;
            if (Vertifycode != other.Vertifycode) return false;
            if (Version != other.Version) return false;
            if (AssetMd5 != other.AssetMd5) return false;
            if (GPU != other.GPU) return false;
            if (CPU != other.CPU) return false;
            if (Memory != other.Memory) return false;
            if (ComputerSystem != other.ComputerSystem) return false;
            if (Mainboard != other.Mainboard) return false;
            if (RegisterCode != other.RegisterCode) return false;
            if (Language != other.Language) return false;
            if (Signature != other.Signature) return false;
            if (WxToken != other.WxToken) return false;
            // Unknown fields count too: two messages with equal known fields but different unread
            // data are unequal. Static object.Equals handles either side being null.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            // Starts at 1 and XORs in the hash of each present field; unset fields add nothing, so
            // a fresh message hashes to 1.
            int hash = 1;
            // Presence decides, not the value: an Account set to the empty string still XORs in
            // the empty string's hash.
            if (HasAccount) hash ^= Account.GetHashCode();
            if (HasPassword) hash ^= Password.GetHashCode();
            if (HasConfirmPassword) hash ^= ConfirmPassword.GetHashCode();
            if (HasName) hash ^= Name.GetHashCode();
            // int.GetHashCode returns the value itself, so a Channel of 5 flips the low bits of
            // hash by 5.
            if (HasChannel) hash ^= Channel.GetHashCode();
            if (HasHeadImg) hash ^= HeadImg.GetHashCode();
            if (HasDeviceID) hash ^= DeviceID.GetHashCode();
            if (HasMacAddr) hash ^= MacAddr.GetHashCode();
            if (HasVertifycode) hash ^= Vertifycode.GetHashCode();
            if (HasVersion) hash ^= Version.GetHashCode();
            if (HasAssetMd5) hash ^= AssetMd5.GetHashCode();
            if (HasGPU) hash ^= GPU.GetHashCode();
            if (HasCPU) hash ^= CPU.GetHashCode();
            if (HasMemory) hash ^= Memory.GetHashCode();
            if (HasComputerSystem) hash ^= ComputerSystem.GetHashCode();
            if (HasMainboard) hash ^= Mainboard.GetHashCode();
            if (HasRegisterCode) hash ^= RegisterCode.GetHashCode();
            if (HasLanguage) hash ^= Language.GetHashCode();
            if (HasSignature) hash ^= Signature.GetHashCode();
            if (HasWxToken) hash ^= WxToken.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            // Produces JSON text for diagnostics, which is not the binary wire form.
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
            // Hands the message to the library, which reaches back into InternalWriteTo below
            // through the IBufferMessage interface.
            output.WriteRawMessage(this);
        }

        /// <summary>
        /// Emits present fields in ascending field number, each as its tag followed by the value;
        /// absent fields emit nothing. The tag is field number × 8 plus the wire type: 2 for
        /// strings and bytes, 0 for the integer fields.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            if (HasAccount) {
                // 10 = 1 × 8 + 2: field 1, length-delimited.
                output.WriteRawTag(10);
                output.WriteString(Account);
            }
            if (HasPassword) {
                output.WriteRawTag(18);
                output.WriteString(Password);
            }
            if (HasConfirmPassword) {
                output.WriteRawTag(26);
                // 26 = 3 × 8 + 2.
                output.WriteString(ConfirmPassword);
            }
            if (HasName) {
                output.WriteRawTag(34);
                output.WriteString(Name);
            }
            if (HasChannel) {
                // 40 = 5 × 8 + 0: field 5 as a varint, so Channel is written without a length
                // prefix.
                output.WriteRawTag(40);
                // WriteInt32 sign-extends negative values, so a negative Channel takes ten bytes
                // instead of one.
                output.WriteInt32(Channel);
            }
            if (HasHeadImg) {
                // 50 = 6 × 8 + 2; the bytes get a length prefix, like strings.
                output.WriteRawTag(50);
                output.WriteBytes(HeadImg);
            }
            if (HasDeviceID) {
                output.WriteRawTag(58);
                output.WriteString(DeviceID);
            }
            if (HasMacAddr) {
                output.WriteRawTag(66);
                output.WriteString(MacAddr);
            }
            if (HasVertifycode) {
                output.WriteRawTag(74);
                output.WriteString(Vertifycode);
            }
            if (HasVersion) {
                output.WriteRawTag(82);
                output.WriteString(Version);
            }
            if (HasAssetMd5) {
                output.WriteRawTag(90);
                output.WriteString(AssetMd5);
            }
            if (HasGPU) {
                output.WriteRawTag(98);
                output.WriteString(GPU);
            }
            if (HasCPU) {
                output.WriteRawTag(106);
                output.WriteString(CPU);
            }
            if (HasMemory) {
                output.WriteRawTag(114);
                output.WriteString(Memory);
            }
            if (HasComputerSystem) {
                // 122 = 15 × 8 + 2, the last tag that fits in a single byte.
                output.WriteRawTag(122);
                output.WriteString(ComputerSystem);
            }
            if (HasMainboard) {
                // Field 16's tag 130 needs two varint bytes: the low seven bits (2) with the
                // continuation bit set give 130, then 130 / 128 = 1.
                output.WriteRawTag(130, 1);
                output.WriteString(Mainboard);
            }
            if (HasRegisterCode) {
                output.WriteRawTag(138, 1);
                output.WriteString(RegisterCode);
            }
            if (HasLanguage) {
                // 144 = 18 × 8 + 0, a varint tag for Language, written as the bytes 144, 1.
                output.WriteRawTag(144, 1);
                output.WriteInt32(Language);
            }
            if (HasSignature) {
                output.WriteRawTag(154, 1);
                output.WriteString(Signature);
            }
            if (HasWxToken) {
                output.WriteRawTag(162, 1);
                output.WriteString(WxToken);
            }
            // Unread data kept from parsing is appended after all known fields, so a message
            // passed through keeps fields that this class has no property for.
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            // Counts the same present fields that InternalWriteTo writes: tag bytes plus the
            // encoded value of each.
            int size = 0;
            if (HasAccount) {
                // ComputeStringSize includes the length prefix: for Account "abc" this adds 1 tag
                // byte + 1 length byte + 3 UTF-8 bytes = 5.
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Account);
            }
            if (HasPassword) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Password);
            }
            if (HasConfirmPassword) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(ConfirmPassword);
            }
            if (HasName) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
            }
            if (HasChannel) {
                // ComputeInt32Size gives the varint length: a Channel of 5 adds 1 + 1 = 2, and a
                // Channel of 300 adds 1 + 2 = 3.
                size += 1 + pb::CodedOutputStream.ComputeInt32Size(Channel);
            }
            if (HasHeadImg) {
                size += 1 + pb::CodedOutputStream.ComputeBytesSize(HeadImg);
            }
            if (HasDeviceID) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(DeviceID);
            }
            if (HasMacAddr) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(MacAddr);
            }
            if (HasVertifycode) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Vertifycode);
            }
            if (HasVersion) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Version);
            }
            if (HasAssetMd5) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(AssetMd5);
            }
            if (HasGPU) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(GPU);
            }
            if (HasCPU) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(CPU);
            }
            if (HasMemory) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Memory);
            }
            if (HasComputerSystem) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(ComputerSystem);
            }
            if (HasMainboard) {
                // Two tag bytes from here on, matching the 130, 1 pair written for field 16.
                size += 2 + pb::CodedOutputStream.ComputeStringSize(Mainboard);
            }
            if (HasRegisterCode) {
                size += 2 + pb::CodedOutputStream.ComputeStringSize(RegisterCode);
            }
            if (HasLanguage) {
                // A Language explicitly set to 0 still counts: 2 tag bytes + 1 value byte = 3.
                size += 2 + pb::CodedOutputStream.ComputeInt32Size(Language);
            }
            if (HasSignature) {
                size += 2 + pb::CodedOutputStream.ComputeStringSize(Signature);
            }
            if (HasWxToken) {
                size += 2 + pb::CodedOutputStream.ComputeStringSize(WxToken);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(Cpb_LoginReq other) {
            // A null source leaves this message unchanged.
            if (other == null) {
                return;
            }
            // Only fields set in other are copied, and they overwrite any value here; fields unset
            // in other keep this message's current values. For example, merging a message with
            // only Channel 2 into one with Account "a" yields Account "a" and Channel 2.
            if (other.HasAccount) {
                Account = other.Account;
            }
            if (other.HasPassword) {
                Password = other.Password;
            }
            if (other.HasConfirmPassword) {
                ConfirmPassword = other.ConfirmPassword;
            }
            if (other.HasName) {
                Name = other.Name;
            }
            // Goes through the setter, so the Channel bit becomes set here even when the value is
            // 0.
            if (other.HasChannel) {
                Channel = other.Channel;
            }
            if (other.HasHeadImg) {
                HeadImg = other.HeadImg;
            }
            if (other.HasDeviceID) {
                DeviceID = other.DeviceID;
            }
            if (other.HasMacAddr) {
                MacAddr = other.MacAddr;
            }
            if (other.HasVertifycode) {
                Vertifycode = other.Vertifycode;
            }
            if (other.HasVersion) {
                Version = other.Version;
            }
            if (other.HasAssetMd5) {
                AssetMd5 = other.AssetMd5;
            }
            if (other.HasGPU) {
                GPU = other.GPU;
            }
            if (other.HasCPU) {
                CPU = other.CPU;
            }
            if (other.HasMemory) {
                Memory = other.Memory;
            }
            if (other.HasComputerSystem) {
                ComputerSystem = other.ComputerSystem;
            }
            if (other.HasMainboard) {
                Mainboard = other.Mainboard;
            }
            if (other.HasRegisterCode) {
                RegisterCode = other.RegisterCode;
            }
            if (other.HasLanguage) {
                Language = other.Language;
            }
            if (other.HasSignature) {
                Signature = other.Signature;
            }
            if (other.HasWxToken) {
                WxToken = other.WxToken;
            }
            // Unknown data from both messages is combined rather than replaced.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
            // Reads from the stream into this instance; fields already set here and absent from
            // the input keep their values.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            // Loops until ReadTag returns 0, which marks the end of the input for this message.
            while ((tag = input.ReadTag()) != 0) {
                // The low three bits of a tag are the wire type, and 4 is the end-group marker.
                if ((tag & 7) == 4) {
                    // Abort on any end group tag.
                    return;
                }
                // Tags are matched as decoded numbers, so the two-byte pair 130, 1 arrives here as
                // 130. A known field number with an unexpected wire type matches no case and goes
                // to unknown fields; field 5 sent as tag 42 (5 × 8 + 2) is one example.
                switch (tag) {
                    default:
                        // Consumes the whole field body into the unknown set, so reading stays
                        // aligned on the next tag.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10: {
                        // Assigns through the setter, so a repeated occurrence of field 1 replaces
                        // the earlier value: the last one in the input wins.
                        Account = input.ReadString();
                        break;
                    }
                    case 18: {
                        Password = input.ReadString();
                        break;
                    }
                    case 26: {
                        ConfirmPassword = input.ReadString();
                        break;
                    }
                    case 34: {
                        Name = input.ReadString();
                        break;
                    }
                    case 40: {
                        // The setter sets bit 1 of _hasBits0, so even an encoded 0 leaves
                        // HasChannel true.
                        Channel = input.ReadInt32();
                        break;
                    }
                    case 50: {
                        // ReadBytes returns the length-prefixed bytes as a ByteString.
                        HeadImg = input.ReadBytes();
                        break;
                    }
                    case 58: {
                        DeviceID = input.ReadString();
                        break;
                    }
                    case 66: {
                        MacAddr = input.ReadString();
                        break;
                    }
                    case 74: {
                        Vertifycode = input.ReadString();
                        break;
                    }
                    case 82: {
                        Version = input.ReadString();
                        break;
                    }
                    case 90: {
                        AssetMd5 = input.ReadString();
                        break;
                    }
                    case 98: {
                        GPU = input.ReadString();
                        break;
                    }
                    case 106: {
                        CPU = input.ReadString();
                        break;
                    }
                    case 114: {
                        Memory = input.ReadString();
                        break;
                    }
                    case 122: {
                        ComputerSystem = input.ReadString();
                        break;
                    }
                    // Field 16 with wire type 2: 16 × 8 + 2 = 130.
                    case 130: {
                        Mainboard = input.ReadString();
                        break;
                    }
                    case 138: {
                        RegisterCode = input.ReadString();
                        break;
                    }
                    case 144: {
                        // 144 is field 18 as a varint; the setter marks bit 2.
                        Language = input.ReadInt32();
                        break;
                    }
                    case 154: {
                        Signature = input.ReadString();
                        break;
                    }
                    case 162: {
                        // 162 = 20 × 8 + 2, the highest field number this switch recognises.
                        WxToken = input.ReadString();
                        break;
                    }
                }
            }
        }
    }
}

#endregion Designer generated code
