using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace com.wibu.cps.rt
{
    internal partial struct StructMarshaller
    {
        /// <summary>
        /// Natural alignment: each integer is aligned to its own size.
        /// </summary>
        internal static readonly StructMarshaller DefaultInstance = new StructMarshaller(2, 4, 8);

        private readonly byte int16Align;

        private readonly byte int32Align;

        private readonly byte int64Align;

        internal StructMarshaller(byte int16Align, byte int32Align, byte int64Align)
        {
            CheckAlignment(int16Align, "int16Align");
            this.int16Align = int16Align;
            CheckAlignment(int32Align, "int32Align");
            this.int32Align = int32Align;
            CheckAlignment(int64Align, "int64Align");
            this.int64Align = int64Align;
        }

        private static void CheckAlignment(byte alignment, string paramName)
        {
            // A value passes only if it has at most one bit set. For example, 8 (1000b) & 7
            // (0111b) gives 0, while 6 & 5 gives 4 and throws.
            if ((alignment & (alignment - 1)) != 0)
            {
                throw new ArgumentException("The alignment is not a power of two.", paramName);
            }
        }

        internal byte GetInt16Align()
        {
            return int16Align;
        }

        internal byte GetInt32Align()
        {
            return int32Align;
        }

        internal byte GetInt64Align()
        {
            return int64Align;
        }

        /// <summary>
        /// Serializes the value through a temporary native buffer sized by its layout, so padding
        /// bytes come out as whatever the buffer held.
        /// </summary>
        internal List<byte> ToBytes<T>(T value)
        {
            StructMarshaller owner = this;
            return WithTempBuffer<T, List<byte>>((ptr, size) =>
            {
                byte[] bytes = new byte[size];
                owner.WriteValue(value, ptr);
                Marshal.Copy(ptr, bytes, 0, size);
                return bytes.ToList();
            });
        }

        /// <summary>
        /// The reader fills the buffer and reports success. If it returns false, the buffer is not
        /// parsed and default(T) comes back, so callers can't tell failure from an all-default
        /// struct unless they track it separately.
        /// </summary>
        internal T ReadStructWithCallback<T>(Func<nint, uint, bool> reader) where T : struct
        {
            StructMarshaller owner = this;
            return WithTempBuffer<T, T>((ptr, size) =>
            {
                if (reader(ptr, (uint)size))
                {
                    return owner.ReadValue<T>(ptr);
                }

                return default(T);
            });
        }

        internal void WriteValue<T>(T value, nint ptr)
        {
            LayoutNode layout = GetLayout(typeof(T));
            WriteBoxed(value, ptr, layout);
        }

        internal T ReadValue<T>(nint ptr) where T : struct
        {
            // Boxing default(T) gives ReadBoxed a runtime type to dispatch on. Struct types reach
            // ReadStruct, which fills the box in place.
            object boxed = default(T);
            LayoutNode layout = GetLayout(typeof(T));
            ReadBoxed(ref boxed, ptr, layout);
            return (T)boxed;
        }

        private uint GetAlignedSize(Type type)
        {
            return GetLayout(type).AlignedOffset();
        }

        internal LayoutNode GetLayout(Type type)
        {
            switch (type.FullName)
            {
                case "System.SByte":
                case "System.Byte":
                case "System.Boolean":
                    return ByteLayout();
                case "System.Int16":
                case "System.Char":
                case "System.UInt16":
                    return Int16Layout();
                case "System.Int32":
                case "System.UInt32":
                    return Int32Layout();
                case "System.Int64":
                case "System.UInt64":
                    return Int64Layout();
                default:
                    return GetStructLayout(type);
            }
        }

        private LayoutNode GetStructLayout(Type type)
        {
            LayoutNode root = LayoutNode.CreateRoot();
            // Pack caps each field's alignment. Every field is placed in GetRuntimeFields order,
            // so that order has to match the declared sequential layout.
            byte pack = (byte)type.StructLayoutAttribute.Pack;
            // Static fields take no space in the instance, so they are left out of the layout.
            foreach (FieldInfo field in type.GetRuntimeFields().Where(candidate => !candidate.IsStatic))
            {
                LayoutNode fieldLayout = GetLayout(field.FieldType);
                fieldLayout.RestrictAlignment(pack);
                root.Append(fieldLayout);
            }

            // An explicit StructLayout Size can only grow the total size, never shrink it below
            // the fields' extent.
            root.SetMinimumOffset((uint)type.StructLayoutAttribute.Size);
            return root;
        }

        private LayoutNode ByteLayout()
        {
            return new LayoutNode(1u, 1);
        }

        private LayoutNode Int16Layout()
        {
            return new LayoutNode(2u, GetInt16Align());
        }

        private LayoutNode Int32Layout()
        {
            return new LayoutNode(4u, GetInt32Align());
        }

        private LayoutNode Int64Layout()
        {
            return new LayoutNode(8u, GetInt64Align());
        }

        internal void ReadBoxed(ref object value, nint ptr, LayoutNode layout)
        {
            switch (value.GetType().FullName)
            {
                case "System.Byte":
                    ReadByteBoxed(ref value, ptr);
                    return;
                case "System.SByte":
                    ReadSByteBoxed(ref value, ptr);
                    return;
                case "System.Boolean":
                    ReadBooleanBoxed(ref value, ptr);
                    return;
                case "System.Int16":
                    ReadInt16Boxed(ref value, ptr);
                    return;
                case "System.UInt16":
                    ReadUInt16Boxed(ref value, ptr);
                    return;
                case "System.Char":
                    ReadCharBoxed(ref value, ptr);
                    return;
                case "System.Int32":
                    ReadInt32Boxed(ref value, ptr);
                    return;
                case "System.UInt32":
                    ReadUInt32Boxed(ref value, ptr);
                    return;
                case "System.Int64":
                    ReadInt64Boxed(ref value, ptr);
                    return;
                case "System.UInt64":
                    ReadUInt64Boxed(ref value, ptr);
                    return;
                default:
                    ReadStruct(ref value, ptr, layout);
                    return;
            }
        }

        internal void ReadByteBoxed(ref object value, nint ptr)
        {
            value = Marshal.ReadByte(ptr);
        }

        private void ReadSByteBoxed(ref object value, nint ptr)
        {
            value = (sbyte)Marshal.ReadByte(ptr);
        }

        private void ReadBooleanBoxed(ref object value, nint ptr)
        {
            // Any nonzero byte reads as true. WriteBoolean stores only 1 or 0.
            value = Convert.ToBoolean(Marshal.ReadByte(ptr));
        }

        private void ReadInt16Boxed(ref object value, nint ptr)
        {
            value = Marshal.ReadInt16(ptr);
        }

        private void ReadUInt16Boxed(ref object value, nint ptr)
        {
            // Unsigned and char values go through the signed readers and are cast back. The bit
            // pattern is kept, so 0xFFFF reads as 65535, not -1.
            value = (ushort)Marshal.ReadInt16(ptr);
        }

        private void ReadCharBoxed(ref object value, nint ptr)
        {
            value = (char)Marshal.ReadInt16(ptr);
        }

        private void ReadInt32Boxed(ref object value, nint ptr)
        {
            value = Marshal.ReadInt32(ptr);
        }

        private void ReadUInt32Boxed(ref object value, nint ptr)
        {
            value = (uint)Marshal.ReadInt32(ptr);
        }

        private void ReadInt64Boxed(ref object value, nint ptr)
        {
            value = Marshal.ReadInt64(ptr);
        }

        private void ReadUInt64Boxed(ref object value, nint ptr)
        {
            value = (ulong)Marshal.ReadInt64(ptr);
        }

        private void WriteBoxed(object value, nint ptr, LayoutNode layout)
        {
            // Pattern order does not matter here because each primitive type matches exactly one
            // branch. Anything else is treated as a struct with the given layout.
            if (value is byte byteValue)
            {
                WriteByte(byteValue, ptr);
                return;
            }

            if (value is sbyte sbyteValue)
            {
                WriteSByte(sbyteValue, ptr);
                return;
            }

            if (value is bool boolValue)
            {
                WriteBoolean(boolValue, ptr);
                return;
            }

            if (value is short shortValue)
            {
                WriteInt16(shortValue, ptr);
                return;
            }

            if (value is ushort ushortValue)
            {
                WriteUInt16(ushortValue, ptr);
                return;
            }

            if (value is char charValue)
            {
                WriteChar(charValue, ptr);
                return;
            }

            if (value is int intValue)
            {
                WriteInt32(intValue, ptr);
                return;
            }

            if (value is uint uintValue)
            {
                WriteUInt32(uintValue, ptr);
                return;
            }

            if (value is long longValue)
            {
                WriteInt64(longValue, ptr);
                return;
            }

            if (value is ulong ulongValue)
            {
                WriteUInt64(ulongValue, ptr);
                return;
            }

            WriteStruct(value, ptr, layout);
        }

        private void WriteByte(byte value, nint ptr)
        {
            Marshal.WriteByte(ptr, value);
        }

        private void WriteSByte(sbyte value, nint ptr)
        {
            WriteByte((byte)value, ptr);
        }

        private void WriteBoolean(bool value, nint ptr)
        {
            WriteByte(Convert.ToByte(value), ptr);
        }

        private void WriteInt16(short value, nint ptr)
        {
            Marshal.WriteInt16(ptr, value);
        }

        private void WriteUInt16(ushort value, nint ptr)
        {
            WriteInt16((short)value, ptr);
        }

        private void WriteChar(char value, nint ptr)
        {
            Marshal.WriteInt16(ptr, value);
        }

        private void WriteInt32(int value, nint ptr)
        {
            Marshal.WriteInt32(ptr, value);
        }

        private void WriteUInt32(uint value, nint ptr)
        {
            WriteInt32((int)value, ptr);
        }

        private void WriteInt64(long value, nint ptr)
        {
            Marshal.WriteInt64(ptr, value);
        }

        private void WriteUInt64(ulong value, nint ptr)
        {
            WriteInt64((long)value, ptr);
        }
    }

    internal static class LicenseApi
    {
        private static Assembly assembly = null;

        private static object syncRoot = new object();

        private static bool unloadRegistered = false;

        private static object unloadLock = new object();

        /// <summary>
        /// The output buffer is overwritten with the response before the status is checked, so it
        /// holds service data even on failure. Marshal.Copy throws if the response output is
        /// shorter than size.
        /// </summary>
        private static bool TryMoveCode(uint handle, uint mode, nint buffer, uint size, List<byte> payload)
        {
            bool retry;
            do
            {
                ApiRequest request = new ApiRequest();
                request.SetHandle(handle);
                request.SetMode(mode);
                request.SetPayload(payload);
                request.SetOutputSize(size);
                ApiResponse response = ApiClient.GetInstance().Send<ApiResponse>(request);
                Marshal.Copy(response.GetOutput().ToArray(), 0, buffer, (int)size);
                if (response.GetStatus() == 1u)
                {
                    return true;
                }

                int contextId = GetContextId();
                ContextRequest contextRequest = new ContextRequest();
                contextRequest.SetContextId(contextId);
                retry = ApiClient.GetInstance().Send<ContextResponse>(contextRequest).ShouldRetry();
            }
            while (retry);

            return false;
        }

        public static object CreateHandleObject(uint handle, Assembly apiAssembly)
        {
            // The name check runs before any registration, so a wrongly named assembly never
            // replaces the registered one. A null assembly is not foreign and falls through to
            // SetAssembly.
            if (IsForeignAssembly(apiAssembly))
            {
                ReportError(-25);
                return null;
            }

            // With a null assembly, this succeeds only if one was registered earlier, and that one
            // is reused.
            if (!SetAssembly(apiAssembly))
            {
                return null;
            }

            uint moduleHandle = GetModuleHandle(handle);
            // Zero from the service means no module handle, and no entry object is built.
            if (moduleHandle == 0u)
            {
                return null;
            }

            return CreateSysEntry(moduleHandle, assembly);
        }

        private static void ReportError(int errorCode)
        {
            ApiClient client = ApiClient.GetInstance();
            ErrorNotification notification = new ErrorNotification();
            notification.SetCode(errorCode);
            client.Send<ErrorResponse>(notification);
        }

        public static bool ValidateSlot(uint handle, ushort mode)
        {
            ApiClient client = ApiClient.GetInstance();
            LicenseQuery query = new LicenseQuery();
            query.SetHandle(handle);
            query.SetMode(mode);
            return client.Send<LicenseQueryResult>(query).GetResult();
        }

        public static bool IsHandleValid(uint handle)
        {
            ApiClient client = ApiClient.GetInstance();
            LicenseStatusRequest request = new LicenseStatusRequest();
            request.SetHandle(handle);
            return client.Send<LicenseStatusResponse>(request).IsValid();
        }

        /// <summary>
        /// The return value is always 1. Failure surfaces only as the exception, and output is
        /// assigned either way, so on failure it holds default(Out).
        /// </summary>
        public static uint MoveCode<In, Out>(uint handle, uint mode, ref In input, ref Out output) where Out : struct
        {
            List<byte> payload = StructMarshaller.DefaultInstance.ToBytes<In>(input);
            bool succeeded = false;
            output = StructMarshaller.DefaultInstance.ReadStructWithCallback<Out>((buffer, size) =>
            {
                // Captured so that the outcome survives the callback. ReadStructWithCallback by
                // itself returns default on failure without saying so.
                succeeded = TryMoveCode(handle, mode, buffer, size, payload);
                return succeeded;
            });
            if (!succeeded)
            {
                throw new InvalidProgramException("CodeMoving failed");
            }

            return 1u;
        }

        public static bool CheckHandleStatus(uint handle)
        {
            ApiClient client = ApiClient.GetInstance();
            HandleRequest request = new HandleRequest();
            request.SetHandle(handle);
            return client.Send<HandleResponse>(request).GetResult();
        }

        /// <summary>
        /// The stored assembly is cleared only if the service confirms the close. The unload hook
        /// is removed regardless of the result.
        /// </summary>
        public static bool ReleaseAssembly()
        {
            bool result;
            // Calling this from SetAssembly while syncRoot is held works because C# lock is
            // reentrant on the same thread.
            lock (syncRoot)
            {
                result = ApiClient.GetInstance().Send<SessionCloseResponse>(new SessionCloseRequest()).Succeeded();
                if (result)
                {
                    assembly = null;
                }
            }

            UnregisterUnload();
            return result;
        }

        private static bool RegisterApi(Assembly apiAssembly)
        {
            Type type = apiAssembly.GetType("CodeMeter.Api");
            if (type == (Type)null)
            {
                ReportError(-23);
                return false;
            }

            // CmAPIInfo must be a public instance method with no parameters, and its result must
            // be a boxed nint. That pointer is passed to the service as a 64-bit value.
            MethodInfo method = type.GetMethod("CmAPIInfo", BindingFlags.Instance | BindingFlags.Public);
            if (method == (MethodInfo)null)
            {
                ReportError(-23);
                return false;
            }

            object instance = Activator.CreateInstance(type);
            object apiInfo = method.Invoke(instance, new object[0]);
            ApiClient client = ApiClient.GetInstance();
            AssemblyInfoRequest request = new AssemblyInfoRequest();
            request.SetApiInfo((ulong)((nint)apiInfo).ToInt64());
            return client.Send<AssemblyInfoResponse>(request).IsAccepted();
        }

        private static bool SetAssembly(Assembly apiAssembly)
        {
            lock (syncRoot)
            {
                // A null argument means reuse the current registration. It is an error only when
                // nothing is registered yet.
                if (apiAssembly == (Assembly)null)
                {
                    if (assembly == (Assembly)null)
                    {
                        ReportError(-25);
                        return false;
                    }

                    return true;
                }

                if (assembly != apiAssembly)
                {
                    // The previous assembly's session is closed before the new one is registered.
                    // If registration then fails, no assembly remains registered.
                    if (apiAssembly != (Assembly)null && assembly != (Assembly)null)
                    {
                        ReleaseAssembly();
                        assembly = null;
                    }

                    if (!RegisterApi(apiAssembly))
                    {
                        return false;
                    }

                    assembly = apiAssembly;
                    RegisterUnload();
                }
            }

            // A zero code is sent on every successful path, including when the same assembly was
            // already registered.
            ReportError(0);
            return true;
        }

        public static int GetContextId()
        {
            return ApiClient.GetInstance().Send<VersionResponse>(new ContextIdRequest()).GetValue();
        }

        private static bool IsForeignAssembly(Assembly apiAssembly)
        {
            // Compared in lower case, so any casing of the expected name is accepted.
            return apiAssembly != (Assembly)null && apiAssembly.GetName().Name.ToLower() != "wibucmnet";
        }

        private static object CreateSysEntry(uint handle, Assembly apiAssembly)
        {
            Type type = apiAssembly.GetType("CodeMeter.HCMSysEntry");
            object entry = Activator.CreateInstance(type);
            // Sets a public instance field named handle. The uint is boxed and must match that
            // field's type.
            type.GetField("handle").SetValue(entry, (object)handle);
            return entry;
        }

        public static bool IsReleasedHandle(uint handle)
        {
            ApiClient client = ApiClient.GetInstance();
            UIntHolder holder = new UIntHolder();
            holder.SetValue(handle);
            return client.Send<ProbeResponse>(holder).IsReleased();
        }

        private static void RegisterUnload()
        {
            lock (unloadLock)
            {
                // The flag keeps the DomainUnload handler attached at most once, however many
                // times an assembly is registered.
                if (!unloadRegistered)
                {
                    AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
                    unloadRegistered = true;
                }
            }
        }

        private static void UnregisterUnload()
        {
            lock (unloadLock)
            {
                if (unloadRegistered)
                {
                    AppDomain.CurrentDomain.DomainUnload -= OnDomainUnload;
                    unloadRegistered = false;
                }
            }
        }

        /// <summary>
        /// Unlike MoveCode, this never throws on a failed status. input and output change only when
        /// the status is 1, and the raw status is returned for the caller to check.
        /// </summary>
        public static uint ExecuteCodeMove<In, Out>(uint handle, uint mode, ref In input, ref Out output)
        {
            MarshalBuffer<In> inBuffer = new MarshalBuffer<In>(input);
            MarshalBuffer<Out> outBuffer = new MarshalBuffer<Out>();
            ApiRequest request = new ApiRequest();
            request.SetHandle(handle);
            request.SetMode(mode);
            request.SetPayload(new List<byte>(inBuffer.ToBytes()));
            request.SetOutputSize((uint)outBuffer.GetSize());
            ApiResponse response = ApiClient.GetInstance().Send<ApiResponse>(request);
            if (response.GetStatus() == 1u)
            {
                input = new MarshalBuffer<In>(response.GetInput().ToArray()).GetValue();
                output = new MarshalBuffer<Out>(response.GetOutput().ToArray()).GetValue();
            }

            return response.GetStatus();
        }

        private static void OnDomainUnload(object sender, EventArgs e)
        {
            ReleaseAssembly();
        }

        /// <summary>
        /// Layout: a 4-byte length prefix followed by UTF-16 code units, with no terminator. The
        /// buffer needs 4 + 2 * capacity bytes. A null text leaves the buffer untouched.
        /// </summary>
        public static unsafe void CopyStringToBuffer(void* buffer, string text, int capacity)
        {
            if (text == null)
            {
                return;
            }

            int length = text.Length;
            *(int*)buffer = length;
            byte* target = (byte*)buffer + 4;
            length = Math.Min(length, capacity);
            fixed (void* source = text)
            {
                Buffer.MemoryCopy(source, target, (long)(capacity * 2), (long)(length * 2));
            }
        }

        private static uint GetModuleHandle(uint handle)
        {
            ApiClient client = ApiClient.GetInstance();
            ModuleInfoRequest request = new ModuleInfoRequest();
            request.SetHandle(handle);
            return client.Send<ModuleInfoResponse>(request).GetHandle();
        }

        public static bool HasValidCheck(uint handle)
        {
            ApiClient client = ApiClient.GetInstance();
            CheckRequest request = new CheckRequest();
            request.SetHandle(handle);
            return client.Send<CheckResponse>(request).IsValid();
        }
    }

    internal struct BufferTable : ISessionHandler
    {
        private TableStorage storage;

        public BufferTable Initialize(int position, BufferSource source)
        {
            Dispatch(position, source);
            return this;
        }

        public static BufferTable FromSource(BufferSource source)
        {
            return CreateAt(source, default(BufferTable));
        }

        public BufferSource GetChannel()
        {
            return storage.GetSource();
        }

        public static void ClearState()
        {
            BufferVersion.Check();
        }

        public static TableRef<BufferTable> CreateRef(BufferWriter writer)
        {
            return new TableRef<BufferTable>(writer.EndTable());
        }

        public static void ResetWriter(BufferWriter writer)
        {
            // One field slot, the uint handle or size at index 0.
            writer.StartTable(1);
        }

        /// <summary>
        /// The int at the current position is an offset relative to that position. The table starts
        /// at position + offset.
        /// </summary>
        public static BufferTable CreateAt(BufferSource source, BufferTable table)
        {
            return table.Initialize(source.ReadInt32(source.GetPosition()) + source.GetPosition(), source);
        }

        public static TableRef<BufferTable> CreateRefWithSize(BufferWriter writer, uint size)
        {
            writer.StartTable(1);
            WriteSize(writer, size);
            return CreateRef(writer);
        }

        public bool TrySetValue(uint value)
        {
            // Slot 4 is the table's first field. An offset of 0 means the field is absent, and an
            // absent field can't be set in place.
            int offset = storage.GetFieldOffset(4);
            if (offset != 0)
            {
                storage.GetSource().WriteUInt32(offset + storage.GetPosition(), value);
                return true;
            }

            return false;
        }

        public static TableRef<BufferTable> CreateRefOrDefault(BufferWriter writer, UIntHolder holder)
        {
            if (holder == null)
            {
                return default(TableRef<BufferTable>);
            }

            return CreateRefWithSize(writer, holder.GetValue());
        }

        public void FillHandle(UIntHolder holder)
        {
            holder.SetValue(GetHandle());
        }

        public UIntHolder CreateHandle()
        {
            UIntHolder holder = new UIntHolder();
            FillHandle(holder);
            return holder;
        }

        public static void WriteSize(BufferWriter writer, uint size)
        {
            writer.AddUInt32(0, size, 0u);
        }

        public void Dispatch(int position, BufferSource source)
        {
            storage = new TableStorage(position, source);
        }

        public uint GetHandle()
        {
            int offset = storage.GetFieldOffset(4);
            // An absent field reads as 0, the same as a stored zero.
            if (offset == 0)
            {
                return 0u;
            }

            return storage.GetSource().ReadUInt32(offset + storage.GetPosition());
        }
    }

    internal class UIntHolder
    {
        private uint value;

        /// <summary>
        /// A new holder always starts at 0.
        /// </summary>
        public UIntHolder()
        {
            SetValue(0u);
        }

        public void SetValue(uint value)
        {
            this.value = value;
        }

        public uint GetValue()
        {
            return value;
        }
    }

    internal static class HeaderChecker
    {
        public static bool IsValidHeader(ModuleImage image, uint position)
        {
            // The table must contain one 4-byte field in slot 4 with 4-byte alignment, and that
            // field is optional.
            return image.VerifyTableStart(position) && image.VerifyField(position, 4, 4ul, 4ul, false) && image.VerifyTableEnd(position);
        }
    }
}
