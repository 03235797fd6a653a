// Stand-in for UnityEngine.Rendering.RenderGraphModule: passes and textures are declared and kept; nothing executes on a GPU.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags]
    public enum AccessFlags { None = 0, Read = 1, Write = 2, Discard = 4, WriteAll = Write | Discard, ReadWrite = Read | Write }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    public struct TextureDesc
    {
        public TextureDesc(int width, int height, bool dynamicResolution = false, bool xrReady = false)
        {
            this.width = width;
            this.height = height;
            colorFormat = GraphicsFormat.R8G8B8A8_UNorm;
            filterMode = FilterMode.Point;
            wrapMode = TextureWrapMode.Repeat;
            name = string.Empty;
            msaaSamples = MSAASamples.None;
        }

        public int width;
        public int height;
        public GraphicsFormat colorFormat;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public string name;
        public MSAASamples msaaSamples;
    }

    public struct TextureHandle
    {
        internal RTHandle handle;
        internal TextureDesc desc;

        public bool IsValid() => handle != null;
        public TextureDesc GetDescriptor(RenderGraph renderGraph) => desc;

        public static implicit operator RTHandle(TextureHandle texture) => texture.handle;
        public static implicit operator RenderTargetIdentifier(TextureHandle texture) => texture.handle;
        public static implicit operator Texture(TextureHandle texture) => texture.handle;
    }

    public class UnsafeGraphContext
    {
        public UnsafeCommandBuffer cmd { get; } = new UnsafeCommandBuffer(new CommandBuffer());
    }

    public interface IBaseRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void AllowPassCulling(bool value);
        void AllowGlobalStateModification(bool value);
    }

    public interface IUnsafeRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> renderFunc) where PassData : class, new();
    }

    public class RenderGraph
    {
        private sealed class UnsafePass : IUnsafeRenderGraphBuilder
        {
            public readonly string name;
            public readonly List<TextureHandle> textures = new List<TextureHandle>();
            public bool allowPassCulling = true;
            public bool allowGlobalState;
            public Delegate renderFunc;

            public UnsafePass(string name) { this.name = name; }

            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read) => textures.Add(input);
            public void AllowPassCulling(bool value) => allowPassCulling = value;
            public void AllowGlobalStateModification(bool value) => allowGlobalState = value;
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> renderFunc) where PassData : class, new() => this.renderFunc = renderFunc;
            public void Dispose() { }
        }

        private readonly List<UnsafePass> passes = new List<UnsafePass>();

        public string name { get; }

        public RenderGraph(string name = "RenderGraph") { this.name = name; }

        public IUnsafeRenderGraphBuilder AddUnsafePass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            UnsafePass pass = new UnsafePass(passName);
            passes.Add(pass);
            return pass;
        }

        public TextureHandle CreateTexture(in TextureDesc desc)
        {
            RenderTexture rt = new RenderTexture(desc.width, desc.height, 0) { name = desc.name };
            return new TextureHandle { handle = new RTHandle { rt = rt }, desc = desc };
        }
    }
}
