/*
 * Stand-in for the protection runtime's channel to the CodeMeter service (namespace
 * com.wibu.cps.rt, compiled into Review Studio): the client, its requests and its responses,
 * holding only what CmWrapper.cs calls. No CodeMeter service is reachable, so every request fails
 * and every response refuses: no status 1, no handle, no valid licence, no retry.
 */
using System.Collections.Generic;

namespace com.wibu.cps.rt
{
    internal sealed class ApiClient
    {
        private static readonly ApiClient instance = new ApiClient();

        public static ApiClient GetInstance() => instance;

        /// <summary>No service answers, so the request fails and its response is the refusal.</summary>
        public T Send<T>(object request) where T : new() => new T();
    }

    internal abstract class HandleMessage
    {
        public uint Handle { get; private set; }

        public void SetHandle(uint handle) => Handle = handle;
    }

    internal sealed class ApiRequest : HandleMessage
    {
        public uint Mode { get; private set; }
        public List<byte> Payload { get; private set; } = new List<byte>();
        public uint OutputSize { get; private set; }

        public void SetMode(uint mode) => Mode = mode;
        public void SetPayload(List<byte> payload) => Payload = payload;
        public void SetOutputSize(uint size) => OutputSize = size;
    }

    internal sealed class LicenseQuery : HandleMessage
    {
        public ushort Mode { get; private set; }

        public void SetMode(ushort mode) => Mode = mode;
    }

    internal sealed class LicenseStatusRequest : HandleMessage { }
    internal sealed class HandleRequest : HandleMessage { }
    internal sealed class ModuleInfoRequest : HandleMessage { }
    internal sealed class CheckRequest : HandleMessage { }
    internal sealed class SessionCloseRequest { }
    internal sealed class ContextIdRequest { }

    internal sealed class ContextRequest
    {
        public int ContextId { get; private set; }

        public void SetContextId(int contextId) => ContextId = contextId;
    }

    internal sealed class ErrorNotification
    {
        public int Code { get; private set; }

        public void SetCode(int code) => Code = code;
    }

    internal sealed class AssemblyInfoRequest
    {
        public ulong ApiInfo { get; private set; }

        public void SetApiInfo(ulong apiInfo) => ApiInfo = apiInfo;
    }

    /// <summary>A failed call: status 0 (1 is success) and no data.</summary>
    internal sealed class ApiResponse
    {
        public uint GetStatus() => 0u;
        public List<byte> GetInput() => new List<byte>();
        public List<byte> GetOutput() => new List<byte>();
    }

    internal sealed class ErrorResponse { }
    internal sealed class ContextResponse { public bool ShouldRetry() => false; }
    internal sealed class LicenseQueryResult { public bool GetResult() => false; }
    internal sealed class LicenseStatusResponse { public bool IsValid() => false; }
    internal sealed class HandleResponse { public bool GetResult() => false; }
    internal sealed class SessionCloseResponse { public bool Succeeded() => false; }
    internal sealed class AssemblyInfoResponse { public bool IsAccepted() => false; }
    internal sealed class VersionResponse { public int GetValue() => 0; }
    internal sealed class ProbeResponse { public bool IsReleased() => false; }
    internal sealed class ModuleInfoResponse { public uint GetHandle() => 0u; }
    internal sealed class CheckResponse { public bool IsValid() => false; }
}
