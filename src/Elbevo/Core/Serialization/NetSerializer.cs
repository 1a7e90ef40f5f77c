/*
 * Encodes and decodes game network messages as flat byte sequences with no field tags, so every
 * read call must match its write call in type and order. NetBufferReader and NetBufferWriter each
 * wrap a span and a cursor, and every primitive call moves that cursor forward by the bytes it
 * handles. The extension methods take those structs by ref so that their cursor moves carry over,
 * and they build model formats out of the primitives. ReconcileData is the snapshot: six count
 * bytes, then bases, boxes, buddies, items, vehicles and projectiles, then a counted list of
 * hit-scan events. Intent is the input message, and box and item models use a flags byte to pick
 * which optional fields follow.
 */
using Elbevo.Core.ECS.MathTypes;
using Elbevo.Core.ECS.Types;
using Elbevo.Core.Networking;
using Elbevo.Core.Networking.Types.Types;
using Elbevo.Core.Networking.Types.Types.SnapshotTemplates;
using System;
using System.Collections.Generic;
using System.Numerics;
using Elbevo.Core.ECS.Extensions;
namespace Elbevo.Core.Serialization
{
    /// <summary>Reader helper for network streams</summary>
    public ref struct NetBufferReader
    {
        /// <summary>
        /// Moves the cursor to an absolute offset. Any later read that starts past the buffer end
        /// throws from indexing or Slice.
        /// </summary>
        public void SetPosition(int position) => _position = position;

        /// <summary>
        /// The whole message; reads never change it.
        /// </summary>
        private ReadOnlySpan<byte> _buffer;
        /// <summary>
        /// Offset of the next unread byte; every Read method advances it by the size it consumed.
        /// </summary>
        private int _position;
        /// <summary>
        /// A nonzero start such as 1 begins reading after the first byte, which GetMessageType
        /// reads directly regardless of the cursor.
        /// </summary>
        public NetBufferReader(ReadOnlySpan<byte> buffer, int position = 0)
        {
            _buffer = buffer;
            _position = position;
        }
        // Get the message type byte 0 without consuming it!!!!
        public MessageType GetMessageType() => (MessageType)_buffer[0];

        // MAKE SURE WHOEVER WRITES IS WRITING IN THE SAME ORDER AS THIS READ FUNCTION
        public bool EndOfBuffer => _position >= _buffer.Length;
        /// <summary>
        /// Slice throws when fewer than 4 bytes remain, so a short message fails here instead of
        /// returning a partial value. BitConverter uses the machine's byte order, which matches
        /// WriteInt on a machine with the same order.
        /// </summary>
        public int ReadInt()
        {
            int value = BitConverter.ToInt32(_buffer.Slice(_position, 4));
            _position += sizeof(int);
            return value;
        }
        /// <summary>
        /// Reads the 4-byte IEEE 754 layout that WriteFloat produced, in the machine's byte order.
        /// </summary>
        public float ReadFloat()
        {
            var value = BitConverter.ToSingle(_buffer.Slice(_position, 4));
            _position += sizeof(float);
            return value;
        }
        /// <summary>
        /// The post-increment returns the byte at the cursor and then advances by one; reading at
        /// the end throws IndexOutOfRangeException.
        /// </summary>
        public byte ReadByte()
        {
            return _buffer[_position++];
        }
        /// <summary>
        /// Reinterprets the bits rather than converting the value, so 0xFF reads as -1, mirroring
        /// the cast in WriteSByte.
        /// </summary>
        public sbyte ReadSByte()
        {
            return (sbyte)_buffer[_position++];
        }
        /// <summary>
        /// Fixed little-endian regardless of platform: the bytes 0x34, 0x12 give 0x1234 = 4660.
        /// </summary>
        public ushort ReadUShort()
        {
            // Manually combine the two bytes into a 16-bit unsigned integer
            // Cast to ushort throughout to prevent integer promotion issues
            ushort value = (ushort)(_buffer[_position] | (_buffer[_position + 1] << 8));
            _position += sizeof(ushort);
            return value;
        }
        /// <summary>
        /// Bytes left to read; this goes negative if SetPosition moved past the end, while
        /// EndOfBuffer only tests for at or past.
        /// </summary>
        public int Remaining => _buffer.Length - _position;
        /// <summary>
        /// Any nonzero byte counts as true, which accepts more than the 0 and 1 that WriteBool
        /// emits.
        /// </summary>
        public bool ReadBool()
        {
            bool value = _buffer[_position] != 0; // Quick and dirty
            _position += sizeof(byte);
            return value;
        }
        /// <summary>
        /// Copies exactly destination.Length bytes; an empty destination leaves the cursor where it
        /// is.
        /// </summary>
        public void ReadBytes(Span<byte> destination)
        {
            _buffer.Slice(_position, destination.Length).CopyTo(destination);
            _position += destination.Length;
            return;
        }
        /// <summary>
        /// Returns a slice over the same memory, not a copy, so the result is valid only while the
        /// underlying buffer is, and later changes to that buffer show through.
        /// </summary>
        public ReadOnlySpan<byte> ReadSpan(int length)
        {
            ReadOnlySpan<byte> value = _buffer.Slice(_position, length);
            _position += length;
            return value;
        }
        public Vector2 ReadVector2() => new Vector2(ReadFloat(), ReadFloat());
        /// <summary>
        /// Two bytes in the machine's byte order, paired with WriteShort; ReadPackedFloat is built
        /// on it.
        /// </summary>
        public short ReadShort()
        {
            short value = BitConverter.ToInt16(_buffer.Slice(_position, 2));
            _position += sizeof(short);
            return value;
        }

        /// <summary>
        /// Expects the WriteString layout: a 2-byte little-endian length, then that many UTF-8
        /// bytes. For example, 02 00 C3 A9 yields "é" and advances the cursor 4 bytes, and a zero
        /// length yields "", so a string written as null comes back empty.
        /// </summary>
        public string ReadString()
        {
            // Read the length of the string (UTF-8 encoded)
            ushort byteLength = ReadUShort();

            // Read the actual UTF-8 encoded string from the buffer
            string value = System.Text.Encoding.UTF8.GetString(_buffer.Slice(_position, byteLength));

            // Move the position forward by the number of bytes read
            _position += byteLength;

            return value;
        }
    }

    /// <summary>Writer helper for network streams</summary>
    public ref struct NetBufferWriter
    {
        /// <summary>
        /// The caller's destination; it must hold the whole message, because every write slices or
        /// indexes into it and throws when it runs out.
        /// </summary>
        private Span<byte> _buffer;
        /// <summary>
        /// Count of bytes written so far, which is also the offset of the next write.
        /// </summary>
        private int _position;
        /// <summary>
        /// Unlike the reader, the writer always starts at offset 0.
        /// </summary>
        public NetBufferWriter(Span<byte> buffer)
        {
            _buffer = buffer;
            _position = 0;
        }
        /// <summary>
        /// The bool result of TryWriteBytes is ignored, but Slice(_position, 4) already throws when
        /// fewer than 4 bytes remain, so a buffer that is too small surfaces as an exception.
        /// </summary>
        public void WriteInt(int value)
        {
            BitConverter.TryWriteBytes(_buffer.Slice(_position, 4), value);
            _position += sizeof(int);
        }
        /// <summary>
        /// Writes 4 bytes in the machine's byte order, read back by ReadFloat.
        /// </summary>
        public void WriteFloat(float value)
        {
            BitConverter.TryWriteBytes(_buffer.Slice(_position, 4), value);
            _position += sizeof(float);
        }
        /// <summary>
        /// Two bytes in the machine's byte order; WritePackedFloat sends every quantized component
        /// through here.
        /// </summary>
        public void WriteShort(short value)
        {
            BitConverter.TryWriteBytes(_buffer.Slice(_position, 2), value);
            _position += sizeof(short);
        }
        public void WriteByte(byte value)
        {
            _buffer[_position++] = value;
        }
        public void WriteSByte(sbyte value)
        {
            _buffer[_position++] = (byte)value;
        }
        /// <summary>
        /// Always writes 1 or 0.
        /// </summary>
        public void WriteBool(bool value)
        {
            _buffer[_position++] = (byte)(value ? 1 : 0);
        }
        /// <summary>
        /// Writes raw bytes with no length prefix, so the reader must learn the length elsewhere;
        /// ReadBytes and ReadSpan take it from their caller.
        /// </summary>
        public void WriteBytes(ReadOnlySpan<byte> data)
        {
            data.CopyTo(_buffer.Slice(_position));
            _position += data.Length;
        }
        /// <summary>
        /// The byte count is computed first so the length prefix comes before the text. The prefix
        /// is a ushort, so a string must encode to at most 65535 UTF-8 bytes for ReadString to see
        /// the same length. Null is written as a zero length.
        /// </summary>
        public void WriteString(string value)
        {
            if (value == null) value = string.Empty;
            int byteLength = System.Text.Encoding.UTF8.GetByteCount(value);
            WriteUShort((ushort)byteLength);
            System.Text.Encoding.UTF8.GetBytes(value.AsSpan(), _buffer.Slice(_position, byteLength));
            _position += byteLength;
        }
        /// <summary>
        /// Explicit little-endian, low byte first: 4660 (0x1234) writes 0x34 then 0x12, which
        /// ReadUShort reassembles.
        /// </summary>
        public void WriteUShort(ushort value)
        {
            _buffer[_position] = (byte)(value & 0xFF);
            _buffer[_position + 1] = (byte)((value >> 8) & 0xFF);
            _position += sizeof(ushort);
        }
        /// <summary>
        /// Number of bytes written, equal to Span.Length.
        /// </summary>
        public int Position => _position;
        /// <summary>
        /// Only the written prefix, for example 5 bytes after one WriteInt and one WriteByte; this
        /// is what a caller sends.
        /// </summary>
        public Span<byte> Span => _buffer.Slice(0, _position);
    }
    /// <summary>
    /// Write and Read pairs here must agree field by field. Each method takes the reader or writer
    /// by ref because they are ref structs that carry the cursor: a copy would advance only its own
    /// cursor.
    /// </summary>
    public static class NetworkExtensions
    {
        /// <summary>
        /// The reader's own ReadVector2 instance method wins over this extension in overload
        /// resolution, so reader.ReadVector2() binds there; both read X and then Y as full floats.
        /// </summary>
        public static Vector2 ReadVector2(this ref NetBufferReader reader) => new Vector2(reader.ReadFloat(), reader.ReadFloat());
        public static void WriteVector2(this ref NetBufferWriter writer, Vector2 data)
        {
            writer.WriteFloat(data.X);
            writer.WriteFloat(data.Y);
        }
        /// <summary>
        /// Uses 8 bytes, X then Y, which ReadIntVector2 reads back in the same order.
        /// </summary>
        public static void WriteIntVector2(this ref NetBufferWriter writer, IntVector2 data)
        {
            writer.WriteInt(data._x);
            writer.WriteInt(data._y);
        }
        /// <summary>
        /// Uses 2 bytes, one signed byte per component, which ReadSByteVector2 reads back.
        /// </summary>
        public static void WriteSByteVector2(this ref NetBufferWriter writer, SByteVector2 data)
        {
            writer.WriteSByte(data._x);
            writer.WriteSByte(data._y);
        }
        public static IntVector2 ReadIntVector2(this ref NetBufferReader reader) => new IntVector2(reader.ReadInt(), reader.ReadInt());
        public static SByteVector2 ReadSByteVector2(this ref NetBufferReader reader) => new SByteVector2(reader.ReadSByte(), reader.ReadSByte());


        /// <summary>
        /// Puts v1 in the high nibble and v2 in the low nibble; both must be in 0..15 for
        /// ReadBytePacked to return them, so (3, 10) becomes 0x3A and reads back as (3, 10).
        /// </summary>
        public static void WriteBytePacked(this ref NetBufferWriter writer, int v1, int v2)
        {
            // 1..15
            writer.WriteByte((byte)((v1 << 4) | v2));
        }

        /// <summary>
        /// The shift and the mask both work on an unsigned byte, so each result is in 0..15.
        /// </summary>
        public static (int, int) ReadBytePacked(this ref NetBufferReader reader)
        {
            byte packed = (byte)reader.ReadByte();
            int v1 = packed >> 4;
            int v2 = packed & 0x0F;
            return (v1, v2);
        }

        /// <summary>
        /// Reads 6 bytes. Any vector with squared length under 0.001 (length under about 0.0316)
        /// becomes exactly zero; (0.02, 0.02, 0) gives 0.0008 and is zeroed. This removes
        /// quantization noise of about 0.003 per component.
        /// </summary>
        public static Vector3 ReadVector3Packed(this ref NetBufferReader reader)
        {
            var value = new Vector3(reader.ReadPackedFloat(), reader.ReadPackedFloat(), reader.ReadPackedFloat());

            // magic tiny value when someone sends *zero* intentionally! This happens when we read the move vector from buddies and gates
            return value.LengthSquared() < 0.001f ? Vector3Extensions.Zero : value;
        }

        /// <summary>
        /// Reads 12 bytes of full floats, with the same near-zero snap as the packed form.
        /// </summary>
        public static Vector3 ReadVector3(this ref NetBufferReader reader)
        {
            var value = new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());

            // magic tiny value when someone sends *zero* intentionally! This happens when we read the move vector from buddies and gates
            return value.LengthSquared() < 0.001f ? Vector3Extensions.Zero : value;

        }

        /// <summary>
        /// Uses 6 bytes instead of the 12 that WriteVector3 needs, but each component is clamped to
        /// ±100 and quantized.
        /// </summary>
        public static void WriteVector3Packed(this ref NetBufferWriter writer, Vector3 data)
        {
            writer.WritePackedFloat(data.X);
            writer.WritePackedFloat(data.Y);
            writer.WritePackedFloat(data.Z);
        }
        public static void WriteVector3(this ref NetBufferWriter writer, Vector3 data)
        {
            writer.WriteFloat(data.X);
            writer.WriteFloat(data.Y);
            writer.WriteFloat(data.Z);
        }
        /// <summary>
        /// Produces the same bytes as the Vector3 overload, taking the components one by one.
        /// </summary>
        public static void WriteVector3Packed(this ref NetBufferWriter writer, float x, float y, float z)
        {
            writer.WritePackedFloat(x);
            writer.WritePackedFloat(y);
            writer.WritePackedFloat(z);
        }
        
        /// <summary>
        /// Clamps the value to [-100, 100], then scales it so that 100 maps to 32767, exactly
        /// short.MaxValue, and -100 maps to -32767. The cast truncates toward zero: 1.5 becomes
        /// 491.505, which is stored as 491 and reads back as about 1.4985. The step size is about
        /// 0.00305.
        /// </summary>
        public static void WritePackedFloat(this ref NetBufferWriter writer, float value)
        {
            if (value < -100) // dont want to overcomplicate this. Assume min value to be -100, meaning we should be serializing before semantizing (if coords are higher than 100)
                value = -100;

            if (value > 100)
                value = 100;

            writer.WriteShort((short)(value * 327.67f)); // 65535/200 == 327.67 range of shorts / two arbitrary max speed and max height
        }
        /// <summary>
        /// This is the inverse scale, with no clamp on read; -32768, which the writer never
        /// produces, would read as about -100.003.
        /// </summary>
        public static float ReadPackedFloat(this ref NetBufferReader reader)
        {
            return reader.ReadShort() / 327.67f;
        }

        /// <summary>
        /// The flags byte is written as is and also decides which optional fields follow: bit 7
        /// adds a packed position, bit 6 the rebound height, bit 5 the linear velocity and bit 3
        /// the external velocity. Other bits are carried but add no fields. For example, flags
        /// 0b1010_0000 give 3 + 6 + 6 + 2 = 17 bytes, and flags 0 give 5.
        /// </summary>
        public static void WriteBoxModel(this ref NetBufferWriter writer, BoxModel data)
        {
            writer.WriteByte(data._id);
            writer.WriteByte(data._flags);
            writer.WriteByte((byte)data._boxBuildType);

            bool hasPosition = (data._flags & 0b1000_0000) != 0;
            bool hasHeight = (data._flags & 0b0100_0000) != 0;
            bool hasLinearVelocity = (data._flags & 0b0010_0000) != 0;
            bool hasExtVeocity = (data._flags & 0b0000_1000) != 0;

            if (hasPosition)
                writer.WriteVector3Packed(data._position);

            if (hasHeight)
                writer.WriteSByte(data._maxRebounceHeight);

            if (hasLinearVelocity)
                writer.WriteVector3Packed(data._linearVelocity);

            if (hasExtVeocity)
                writer.WriteVector3Packed(data._externalVelocity);

            // The base id and buddy id are always written last, whatever the flags are.
            writer.WriteByte(data._baseId);
            writer.WriteByte(data._buddyId);

        }

        /// <summary>
        /// Object initializer members run in textual order, so the id, flags and build type are
        /// read in the order the writer wrote them. Fields whose flag is clear keep whatever a new
        /// BoxModel holds.
        /// </summary>
        public static BoxModel ReadBoxModel(this ref NetBufferReader reader)
        {
            var data = new BoxModel() { _id = reader.ReadByte(), _flags = reader.ReadByte(), _boxBuildType = (BoxBuildType)reader.ReadByte() };
            bool hasPosition = (data._flags & 0b1000_0000) != 0;
            bool hasHeight = (data._flags & 0b0100_0000) != 0;
            bool hasLinearVelocity = (data._flags & 0b0010_0000) != 0;
            bool hasExtVeocity = (data._flags & 0b0000_1000) != 0;

            if (hasPosition)
                data._position = reader.ReadVector3Packed();

            if (hasHeight)
                data._maxRebounceHeight = reader.ReadSByte();

            if (hasLinearVelocity)
                data._linearVelocity = reader.ReadVector3Packed();

            if (hasExtVeocity)
                data._externalVelocity = reader.ReadVector3Packed();

            // These two trailing bytes are read unconditionally, matching the writer.
            data._baseId = reader.ReadByte();
            data._buddyId = reader.ReadByte();

            return data;
        }

        /// <summary>
        /// The bit meanings differ from BoxModel: here bit 6 is linear velocity and bit 5 is item
        /// type. The size ranges from 2 bytes (flags 0) to 15 bytes (all three set).
        /// </summary>
        public static void WriteItemModel(this ref NetBufferWriter writer, ItemModel data)
        {

            writer.WriteByte(data._id);
            writer.WriteByte(data._flags);

            bool hasPosition = (data._flags & 0b1000_0000) != 0;
            bool hasLinearVelocity = (data._flags & 0b0100_0000) != 0;
            bool hasItemType = (data._flags & 0b0010_0000) != 0;

            if (hasPosition)
                writer.WriteVector3Packed(data._position);

            if (hasLinearVelocity)
                writer.WriteVector3Packed(data._linearVelocity);

            if (hasItemType)
                writer.WriteByte((byte)data._itemType);
        }

        /// <summary>
        /// Fields whose flag is clear keep whatever a new ItemModel holds, so the receiver cannot
        /// tell whether a field was sent or just left at its default.
        /// </summary>
        public static ItemModel ReadItemModel(this ref NetBufferReader reader)
        {
            var data = new ItemModel() { _id = reader.ReadByte(), _flags = reader.ReadByte() };
            bool hasPosition = (data._flags & 0b1000_0000) != 0;
            bool hasLinearVelocity = (data._flags & 0b0100_0000) != 0;
            bool hasItemType = (data._flags & 0b0010_0000) != 0;


            if (hasPosition)
                data._position = reader.ReadVector3Packed();

            if (hasLinearVelocity)
                data._linearVelocity = reader.ReadVector3Packed();

            if (hasItemType)
                data._itemType = (ItemType)reader.ReadByte();

            return data;
        }
        /// <summary>
        /// Fixed at 32 bytes: id 1, packed position 6, bottom rotation 4, top rotation 8, buddy id
        /// 1, throttle 4, steering 4, health 2, and one byte for each towed box id. Only the
        /// position is clamped and quantized.
        /// </summary>
        public static void WriteVehicleModel(this ref NetBufferWriter writer, VehicleModel vehicleState)
        {
            writer.WriteByte(vehicleState._id);

            writer.WriteVector3Packed(vehicleState._position);
            writer.WriteFloat(vehicleState._rotationBottom);
            writer.WriteVector2(vehicleState._rotationTop);
            writer.WriteByte(vehicleState._buddyId);

            writer.WriteFloat(vehicleState._throttle);
            writer.WriteFloat(vehicleState._steering);
            writer.WriteShort(vehicleState._health);

            writer.WriteByte(vehicleState._towedBoxId0);
            writer.WriteByte(vehicleState._towedBoxId1);
        }

        /// <summary>
        /// Reads into locals in wire order before building the model, so the order of these
        /// statements is the format contract.
        /// </summary>
        public static VehicleModel ReadVehicleModel(this ref NetBufferReader reader)
        {
            var _id = reader.ReadByte();
            var _pos = reader.ReadVector3Packed();
            var _rotB = reader.ReadFloat();
            var _rotT = reader.ReadVector2();
            var _buddyId = reader.ReadByte();
            var _throttle = reader.ReadFloat();
            var _steering = reader.ReadFloat();
            var _health = reader.ReadShort();
            var _towedBoxId0 = reader.ReadByte();
            var _towedBoxId1 = reader.ReadByte();

            return new VehicleModel { _id = _id, _position = _pos, _rotationBottom = _rotB, _rotationTop = _rotT, _buddyId = _buddyId, _throttle = _throttle, _steering = _steering, _health = _health, _towedBoxId0 = _towedBoxId0, _towedBoxId1 = _towedBoxId1 };
        }


        /// <summary>
        /// Fixed at 18 bytes, with the prediction id packed into a single 4-byte int.
        /// </summary>
        public static void WriteProjectileModel(this ref NetBufferWriter writer, ProjectileModel projectileState)
        {
            writer.WriteByte(projectileState._id);

            writer.WriteVector3Packed(projectileState._position);
            writer.WriteVector3Packed(projectileState._linearVelocity);
            writer.WritePredictionId(projectileState._predictionId);
            writer.WriteByte((byte)projectileState._projectileType);
        }

        /// <summary>
        /// Reader for WriteProjectileModel, called from ReadReconcileData; the order must match the
        /// writer.
        /// </summary>
        public static ProjectileModel ProjectileModel(this ref NetBufferReader reader)
        {
            var _id = reader.ReadByte();
            var _pos = reader.ReadVector3Packed();
            var _linVel = reader.ReadVector3Packed();
            var _predictionId = reader.ReadPredictionId();
            var _projType = (ProjectileType)reader.ReadByte();

            return new ProjectileModel { _id = _id, _position = _pos, _linearVelocity = _linVel, _predictionId = _predictionId, _projectileType = _projType };
        }

        /// <summary>
        /// Fixed at 31 bytes. Health and max health are single bytes (0..255), and the crushed flag
        /// is written as 1 or 0.
        /// </summary>
        public static void WriteBuddyModel(this ref NetBufferWriter writer, BuddyModel buddyState)
        {
            writer.WriteByte(buddyState._id);
            writer.WriteByte(buddyState._baseId);

            writer.WriteVector3Packed(buddyState._position);
            writer.WriteFloat(buddyState._yaw);
            writer.WriteVector3Packed(buddyState._linearVelocity);
            writer.WriteVector3Packed(buddyState._externalVelocity);
            writer.WriteByte(buddyState._carryingBoxId);
            writer.WriteByte(buddyState._ammo);
            writer.WriteByte(buddyState._health);
            writer.WriteByte(buddyState._maxHealth);
            writer.WriteByte((byte)buddyState._weaponType);
            writer.WriteByte(buddyState._vehicleId);
            writer.WriteByte(buddyState._isCrushed ? (byte)1 : (byte)0);

        }

        /// <summary>
        /// The velocities go through ReadVector3Packed, so movement slower than about 0.0316
        /// arrives as exactly zero.
        /// </summary>
        public static BuddyModel ReadBuddyModel(this ref NetBufferReader reader)
        {

            var _id = reader.ReadByte();
            var _baseId = reader.ReadByte();
            var _pos = reader.ReadVector3Packed();
            var _yaw = reader.ReadFloat();
            var _linVel = reader.ReadVector3Packed();
            var _extVel = reader.ReadVector3Packed();
            var _carryingBoxId = reader.ReadByte();
            var _ammo = reader.ReadByte();
            var _health = reader.ReadByte();
            var _maxHealth = reader.ReadByte();
            var _weaponType = (WeaponType)(reader.ReadByte());

            var _vehicleId = reader.ReadByte();
            // Any nonzero byte is treated as crushed.
            var _isCrushed = reader.ReadByte() != 0;


            return new BuddyModel { _id = _id, _baseId = _baseId, _position = _pos, _yaw = _yaw, _linearVelocity = _linVel, _carryingBoxId = _carryingBoxId, _ammo = _ammo, _health = _health, _maxHealth = _maxHealth, _weaponType = _weaponType, _externalVelocity = _extVel, _vehicleId = _vehicleId, _isCrushed = _isCrushed };
        }

        /// <summary>
        /// The length varies: 4 header bytes, then _buddyCount ids, then 8 slot bytes, so 3 buddies
        /// give 15 bytes. _buddyIds needs at least _buddyCount entries and _slots at least 8, or
        /// indexing throws.
        /// </summary>
        public static void WriteBaseModel(this ref NetBufferWriter writer, BaseModel data)
        {
            writer.WriteByte(data._id);
            writer.WriteByte(data._buddyCount);
            writer.WriteByte(data._activeBuddyIndex);
            writer.WriteByte((byte)data._boxOrderType);
            for (int i = 0; i < data._buddyCount; i++)
            {
                writer.WriteByte(data._buddyIds[i]);
            }
            for (int i = 0; i < 8; i++)
            {
                writer.WriteByte(data._slots[i]);
            }
        }

        /// <summary>
        /// Fixed at 18 bytes. Origin and direction are clamped to ±100 per component, and a null
        /// owner is written as 0.
        /// </summary>
        public static void WriteHitScanEvent(this ref NetBufferWriter writer, HitScanEvent data)
        {
            writer.WriteVector3Packed(data._origin);
            writer.WriteVector3Packed(data._direction);
            writer.WriteFloat(data._length);
            writer.WriteBool(data._isHit);
            writer.WriteByte(data._ownerId ?? 0);
        }

        /// <summary>
        /// A zero owner byte maps back to null, so an owner id of 0 and no owner are encoded the
        /// same way.
        /// </summary>
        public static HitScanEvent ReadHitScanEvent(this ref NetBufferReader reader)
        {
            var origin = reader.ReadVector3Packed();
            var direction = reader.ReadVector3Packed();
            var length = reader.ReadFloat();
            var isHit = reader.ReadBool();
            var hasOwnerId = reader.ReadByte();

            return new HitScanEvent
            {
                _origin = origin,
                _direction = direction,
                _length = length,
                _isHit = isHit,
                _ownerId = hasOwnerId == 0 ? null : hasOwnerId,
            };
        }

        /// <summary>
        /// The buddy array is sized to exactly the count read, and the slot array is always 8 long
        /// to match the writer's fixed loop. Fields are assigned only after every byte is read.
        /// </summary>
        public static BaseModel ReadBaseModel(this ref NetBufferReader reader)
        {
            BaseModel data = new();
            var _id = reader.ReadByte();
            var _buddyCount = reader.ReadByte();
            var _activeBuddyIndex = reader.ReadByte();
            var _boxOrdering = (BoxBuildType)reader.ReadByte();

            var buddyIds = new byte[_buddyCount];
            for (int i = 0; i < _buddyCount; i++)
            {
                buddyIds[i] = reader.ReadByte();
            }

            var slots = new byte[8]; // 8 slots
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i] = reader.ReadByte();
            }

            data._id = _id;
            data._slots = slots;
            data._buddyIds = buddyIds;
            data._buddyCount = _buddyCount;
            data._activeBuddyIndex = _activeBuddyIndex;
            data._boxOrderType = _boxOrdering;

            return data;
        }
        /// <summary>
        /// All six counts go out first as single bytes, then each model group in the same order as
        /// the counts, then a hit-event count byte and its events. Each count must be at most 255
        /// for the reader to see the same number.
        /// </summary>
        public static void WriteReconcileData(this ref NetBufferWriter writer, ReconcileData data)
        {
            // Span.Length equals the bytes already written, so the logged difference covers only
            // this payload.
            var lastPosition = writer.Span.Length;
            
            writer.WriteByte((byte)data._baseCount);
            writer.WriteByte((byte)data._boxCount);
            writer.WriteByte((byte)data._buddyCount);
            writer.WriteByte((byte)data._itemCount);
            writer.WriteByte((byte)data._vehicleCount);
            writer.WriteByte((byte)data._projectileCount);

            for (int i = 0; i < data._baseCount; i++)
            {
                writer.WriteBaseModel(data._baseModels[i]);
            }

            for (int i = 0; i < data._boxCount; i++)
            {
                writer.WriteBoxModel(data._boxModels[i]);
            }

            for (int i = 0; i < data._buddyCount; i++)
            {
                writer.WriteBuddyModel(data._buddyModels[i]);
            }

            for (int i = 0; i < data._itemCount; i++)
            {
                writer.WriteItemModel(data._itemModels[i]);
            }

            for (int i = 0; i < data._vehicleCount; i++)
            {
                writer.WriteVehicleModel(data._vehicleModels[i]);
            }

            for (int i = 0; i < data._projectileCount; i++)
            {
                writer.WriteProjectileModel(data._projectileModels[i]);
            }

            // Unlike the model counts, the hit-event count sits directly before its events.
            writer.WriteByte((byte)data._hitScanEvents.Count);
            for (int i = 0; i < data._hitScanEvents.Count; i++)
            {
                writer.WriteHitScanEvent(data._hitScanEvents[i]);
            }

            Console.WriteLine($"Data size: {writer.Span.Length - lastPosition} bytes");
        }


        /// <summary>
        /// All six counts must be read before any model, because the writer places them together at
        /// the front. Each array is sized exactly, and an all-zero header still needs one more byte
        /// for the hit-event count, so the smallest message is 7 bytes.
        /// </summary>
        public static ReconcileData ReadReconcileData(this ref NetBufferReader reader)
        {
            var dto = new ReconcileData();
            dto._baseCount = reader.ReadByte();
            dto._boxCount = reader.ReadByte();
            dto._buddyCount = reader.ReadByte();
            dto._itemCount = reader.ReadByte();
            dto._vehicleCount = reader.ReadByte();
            dto._projectileCount = reader.ReadByte();

            var baseModels = new BaseModel[dto._baseCount];
            for (int i = 0; i < dto._baseCount; i++)
            {
                baseModels[i] = reader.ReadBaseModel();
            }

            var boxModels = new BoxModel[dto._boxCount];
            for (int i = 0; i < dto._boxCount; i++)
            {
                boxModels[i] = reader.ReadBoxModel();
            }

            var buddyModels = new BuddyModel[dto._buddyCount];
            for (int i = 0; i < dto._buddyCount; i++)
            {
                buddyModels[i] = reader.ReadBuddyModel();
            }

            var itemModels = new ItemModel[dto._itemCount];
            for (int i = 0; i < dto._itemCount; i++)
            {
                itemModels[i] = reader.ReadItemModel();
            }

            var vehicleModels = new VehicleModel[dto._vehicleCount];
            for (int i = 0; i < dto._vehicleCount; i++)
            {
                vehicleModels[i] = reader.ReadVehicleModel();
            }

            var projectileModels = new ProjectileModel[dto._projectileCount];
            for (int i = 0; i < dto._projectileCount; i++)
            {
                projectileModels[i] = reader.ProjectileModel();
            }

            // This count follows the projectiles, matching the writer's position.
            var lenHitEvents = reader.ReadByte();
            var hitScanEvents = new List<HitScanEvent>();
            for (int i = 0; i < lenHitEvents; i++)
            {
                hitScanEvents.Add(reader.ReadHitScanEvent());
            }


            dto._baseModels = baseModels;
            dto._boxModels = boxModels;
            dto._buddyModels = buddyModels;
            dto._itemModels = itemModels;
            dto._vehicleModels = vehicleModels;
            dto._projectileModels = projectileModels;
            dto._hitScanEvents = hitScanEvents;

            return dto;
        }

        /// <summary>
        /// The Intent layout is 29 bytes: tick 4, three Vector2 values of 8 each, and a flags byte.
        /// Bits 0 to 6 map to the seven actions and bit 7 is ignored, so 0b0000_0101 sets jump and
        /// attack. These vectors are full floats with no near-zero snap.
        /// </summary>
        public static Intent ReadReplicateData(this ref NetBufferReader reader)
        {
            var tick = reader.ReadInt();

            var moveX = reader.ReadVector2();
            var lookX = reader.ReadVector2();
            var vehicleTopX = reader.ReadVector2();

            var bytePacked = reader.ReadByte();
            bool jump = (bytePacked & 0b0000_0001) != 0;
            bool carry = (bytePacked & 0b0000_0010) != 0;
            bool attack = (bytePacked & 0b0000_0100) != 0;
            bool switchBuddy = (bytePacked & 0b0000_1000) != 0;
            bool destroy = (bytePacked & 0b0001_0000) != 0;
            bool action = (bytePacked & 0b0010_0000) != 0;
            bool switchTask = (bytePacked & 0b0100_0000) != 0;

            return new Intent(tick, moveX, lookX, vehicleTopX, jump, carry, attack, switchBuddy, destroy, action, switchTask);
        }
        /// <summary>
        /// Bits 30 to 31 hold the owner (0 to 3), bits 24 to 29 the prediction id (0 to 63), and
        /// bits 0 to 23 the tick. For example, owner 2, id 5 and tick 1000 give 0x80000000 |
        /// 0x05000000 | 0x3E8 = 0x850003E8. A tick above 16,777,215 keeps only its low 24 bits.
        /// </summary>
        public static void WritePredictionId(this ref NetBufferWriter writer, PredictionId predictionId)
        {
            int packed = ((predictionId._ownerId ?? 0) & 0b11) << 30 |
                         (predictionId._predictionId & 0b11_1111) << 24 |
                         (predictionId._tick & 0xFFFFFF);
            writer.WriteInt(packed);
        }
        /// <summary>
        /// Masking after each shift stops the sign bit, which is set when the owner is 2 or 3, from
        /// leaking into the fields. An owner of 0 reads back as null.
        /// </summary>
        public static PredictionId ReadPredictionId(this ref NetBufferReader reader)
        {
            int packed = reader.ReadInt();
            byte ownerId = (byte)((packed >> 30) & 0b11);
            byte predictionId = (byte)((packed >> 24) & 0b111111);
            int tick = packed & 0xFFFFFF;
            
            return new PredictionId
            {
                _ownerId = ownerId == 0 ? null: ownerId,
                _predictionId = predictionId,
                _tick = tick
            };
        }

        /// <summary>
        /// Writes tick, move, look and vehicle top, then the flags byte, in the exact order
        /// ReadReplicateData expects.
        /// </summary>
        public static void WriteReplicateData(this ref NetBufferWriter writer, Intent data)
        {
            writer.WriteInt(data._tick);
            writer.WriteVector2(data._move);
            writer.WriteVector2(data._look);
            writer.WriteVector2(data._vehicleTop);

            // Pack boolean values into a single byte
            byte bytePacked = 0;
            if (data._jump) bytePacked |= 0b0000_0001;
            if (data._carry) bytePacked |= 0b0000_0010;
            if (data._attack) bytePacked |= 0b0000_0100;
            if (data._switchBuddy) bytePacked |= 0b0000_1000;
            if (data._destroy) bytePacked |= 0b0001_0000;
            if (data._action) bytePacked |= 0b0010_0000;
            if (data._switchTask) bytePacked |= 0b0100_0000;
            writer.WriteByte(bytePacked);
        }

    }
}
