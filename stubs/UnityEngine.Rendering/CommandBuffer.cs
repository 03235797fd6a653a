// Stand-in for UnityEngine.Rendering: command buffers record nothing; global keyword/texture calls apply to Shader globals.
using System;

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        internal readonly Texture texture;
        internal readonly int nameID;

        public RenderTargetIdentifier(Texture tex) { texture = tex; nameID = 0; }
        public RenderTargetIdentifier(int nameID) { texture = null; this.nameID = nameID; }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
    }

    public class RTHandle
    {
        public RenderTexture rt { get; internal set; }
        public string name => rt != null ? rt.name : string.Empty;
        public static implicit operator RenderTargetIdentifier(RTHandle handle) => new RenderTargetIdentifier(handle?.rt);
        public static implicit operator Texture(RTHandle handle) => handle?.rt;
        public static implicit operator RenderTexture(RTHandle handle) => handle?.rt;
    }

    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }

        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Shader.globals[nameID] = value.texture;
        public void SetGlobalFloat(int nameID, float value) => Shader.SetGlobalFloat(nameID, value);
        public void SetGlobalVector(int nameID, Vector4 value) => Shader.globals[nameID] = value;
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => Shader.globals[nameID] = value;
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
        public void EnableKeyword(in GlobalKeyword keyword) => Shader.EnableKeyword(in keyword);
        public void DisableKeyword(in GlobalKeyword keyword) => Shader.DisableKeyword(in keyword);
        public void SetKeyword(in GlobalKeyword keyword, bool value) => Shader.SetKeyword(in keyword, value);
        public void EnableShaderKeyword(string keyword) => Shader.EnableKeyword(keyword);
        public void DisableShaderKeyword(string keyword) => Shader.DisableKeyword(keyword);
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
    }

    public class BaseCommandBuffer
    {
        internal readonly CommandBuffer m_WrappedCommandBuffer;

        internal BaseCommandBuffer(CommandBuffer wrapped) { m_WrappedCommandBuffer = wrapped; }

        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => m_WrappedCommandBuffer.SetGlobalTexture(nameID, value);
        public void SetGlobalFloat(int nameID, float value) => m_WrappedCommandBuffer.SetGlobalFloat(nameID, value);
        public void SetGlobalVector(int nameID, Vector4 value) => m_WrappedCommandBuffer.SetGlobalVector(nameID, value);
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => m_WrappedCommandBuffer.SetGlobalMatrix(nameID, value);
        public void SetRenderTarget(RenderTargetIdentifier rt) => m_WrappedCommandBuffer.SetRenderTarget(rt);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => m_WrappedCommandBuffer.ClearRenderTarget(clearDepth, clearColor, backgroundColor);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) => m_WrappedCommandBuffer.DrawRenderer(renderer, material, submeshIndex, shaderPass);
        public void EnableKeyword(in GlobalKeyword keyword) => m_WrappedCommandBuffer.EnableKeyword(in keyword);
        public void DisableKeyword(in GlobalKeyword keyword) => m_WrappedCommandBuffer.DisableKeyword(in keyword);
        public void SetKeyword(in GlobalKeyword keyword, bool value) => m_WrappedCommandBuffer.SetKeyword(in keyword, value);
        public void EnableShaderKeyword(string keyword) => m_WrappedCommandBuffer.EnableShaderKeyword(keyword);
        public void DisableShaderKeyword(string keyword) => m_WrappedCommandBuffer.DisableShaderKeyword(keyword);
    }

    public class UnsafeCommandBuffer : BaseCommandBuffer
    {
        internal UnsafeCommandBuffer(CommandBuffer wrapped) : base(wrapped) { }
    }

    public static class CommandBufferHelpers
    {
        public static CommandBuffer GetNativeCommandBuffer(UnsafeCommandBuffer baseBuffer) => baseBuffer.m_WrappedCommandBuffer;
    }

    public class ProfilingSampler
    {
        public ProfilingSampler(string name) { this.name = name; }

        public string name { get; }
    }

    public struct ProfilingScope : IDisposable
    {
        public ProfilingScope(CommandBuffer cmd, ProfilingSampler sampler) { }
        public ProfilingScope(ProfilingSampler sampler) { }
        public void Dispose() { }
    }
}
