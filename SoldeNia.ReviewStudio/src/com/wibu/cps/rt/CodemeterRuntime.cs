/*
 * Declares the small enums, predicate delegates, status struct and interfaces that the runtime
 * layer passes between its parts; no file-level logic or state lives here.
 */
namespace com.wibu.cps.rt
{
    /// <summary>
    /// Backed by byte, so each value fits in one byte; members number from zero in declaration
    /// order, giving Kind17 the value 17.
    /// </summary>
    internal enum FeatureKind : byte
    {
        Kind0,
        Kind1,
        Kind2,
        Kind3,
        Kind4,
        Kind5,
        Kind6,
        Kind7,
        Kind8,
        Kind9,
        Kind10,
        Kind11,
        Kind12,
        Kind13,
        Kind14,
        Kind15,
        Kind16,
        Kind17
    }

    internal enum RuntimeCode : byte
    {
        Code0,
        Code1,
        Code2,
        Code3,
        Code4,
        Code5,
        Code6,
        Code7,
        Code8,
        Code9,
        Code10,
        Code11,
        Code12,
        Code13,
        Code14,
        Code15,
        Code16
    }

    /// <summary>
    /// None is zero, so a default-initialized ResultKind reads as None rather than Success.
    /// </summary>
    internal enum ResultKind : int
    {
        None = 0,
        Success = 1,
    }

    internal delegate bool ExtendedItemPredicate(ModuleImage p0, byte p1, uint p2);
    internal delegate bool ItemPredicate(ModuleImage p0, uint p1);

    /// <summary>
    /// A default StatusRecord has IsValid false and Value zero.
    /// </summary>
    internal struct StatusRecord
    {
        public bool IsValid;
        public uint Value;
    }

    internal interface ISessionHandler
    {
        void Dispatch(int p0, BufferSource p1);
        BufferSource GetChannel();
    }

    /// <summary>
    /// Open and OpenWithFlags return an nint handle of the same type that GetSymbol and Close take
    /// as their first argument.
    /// </summary>
    internal interface INativeApi
    {
        void Close(nint p0);
        nint Open(string p0);
        nint OpenWithFlags(string p0, int p1);
        nint GetSymbol(nint p0, string p1);
    }
}
