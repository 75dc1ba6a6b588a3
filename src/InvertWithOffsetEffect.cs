using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace PdfAnnotator
{
    /// <summary>
    /// 夜间模式的页面反色（GPU）：p → 1 − p·(1 − OffsetRatio)，白纸变深灰而不是纯黑；
    /// 照片区域（最多 8 块，归一化、顶左坐标）不反色，只压暗到 <see cref="DarkPhotoRegions.Dim"/>。
    /// 像素着色器在第一次用到时由系统的 d3dcompiler_47 编译（ps_2_0）；编译不了时
    /// <see cref="IsShaderAvailable"/> 为 false，页面改走 CPU 反色。
    /// </summary>
    public sealed class InvertWithOffsetEffect : ShaderEffect
    {
        private const string Source = @"
sampler2D input : register(s0);
float offset : register(c0);
float4 photos[8] : register(c1); // (-left, -top, right, bottom)

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 c = tex2D(input, uv);
    float inside = -1;
    for (int i = 0; i < 8; i++)
    {
        float4 d = float4(uv, -uv) + photos[i];
        inside = max(inside, min(min(d.x, d.y), min(d.z, d.w)));
    }
    float3 inverted = c.a - c.rgb * (1 - offset);
    float3 dimmed = c.rgb * 0.8;
    return float4(inside >= 0 ? dimmed : inverted, c.a);
}";

        private const int MaxPhotos = 8;

        /// <summary>空位：任何点都不在里面。</summary>
        private static readonly Point4D NoPhoto = new(-2, -2, -1, -1);

        private static readonly Lazy<byte[]?> Bytecode = new(Compile);

        public static bool IsShaderAvailable => Bytecode.Value != null && RenderCapability.IsPixelShaderVersionSupported(2, 0);

        public static readonly DependencyProperty InputProperty =
            RegisterPixelShaderSamplerProperty("Input", typeof(InvertWithOffsetEffect), 0);

        public static readonly DependencyProperty OffsetRatioProperty =
            DependencyProperty.Register(nameof(OffsetRatio), typeof(double), typeof(InvertWithOffsetEffect),
                new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));

        private static readonly DependencyProperty[] PhotoProperties = RegisterPhotos();

        private static DependencyProperty[] RegisterPhotos()
        {
            var list = new DependencyProperty[MaxPhotos];
            for (int i = 0; i < MaxPhotos; i++)
                list[i] = DependencyProperty.Register("Photo" + i, typeof(Point4D), typeof(InvertWithOffsetEffect),
                    new UIPropertyMetadata(NoPhoto, PixelShaderConstantCallback(1 + i)));
            return list;
        }

        public InvertWithOffsetEffect()
        {
            // Without a compiled shader the effect stays empty, like MultiplyTintEffect; IsShaderAvailable is false.
            if (Bytecode.Value == null) return;
            var shader = new PixelShader();
            shader.SetStreamSource(new MemoryStream(Bytecode.Value));
            PixelShader = shader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(OffsetRatioProperty);
            foreach (var p in PhotoProperties) UpdateShaderValue(p);
        }

        public Brush Input
        {
            get => (Brush)GetValue(InputProperty);
            set => SetValue(InputProperty, value);
        }

        /// <summary>反色后白色落到的灰度（0..1）。</summary>
        public double OffsetRatio
        {
            get => (double)GetValue(OffsetRatioProperty);
            set => SetValue(OffsetRatioProperty, value);
        }

        /// <summary>保留原色（压暗）的照片区域；null 或空 = 全部反色。多于 8 块时只取前 8 块。</summary>
        public void SetPhotoRegions(IReadOnlyList<Rect>? regions)
        {
            for (int i = 0; i < MaxPhotos; i++)
            {
                var r = regions != null && i < regions.Count ? regions[i] : Rect.Empty;
                SetValue(PhotoProperties[i], r.IsEmpty ? NoPhoto : new Point4D(-r.Left, -r.Top, r.Right, r.Bottom));
            }
        }

        // ---------------- 编译 ----------------

        [ComImport, Guid("8BA5FB08-5195-40e2-AC58-0D989C3A0102"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ID3DBlob
        {
            [PreserveSig] IntPtr GetBufferPointer();
            [PreserveSig] UIntPtr GetBufferSize();
        }

        [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi)]
        private static extern int D3DCompile(byte[] srcData, UIntPtr srcDataSize, string? sourceName, IntPtr defines,
            IntPtr include, string entryPoint, string target, uint flags1, uint flags2,
            out ID3DBlob? code, out ID3DBlob? errorMsgs);

        private static byte[]? Compile()
        {
            try
            {
                var src = Encoding.ASCII.GetBytes(Source);
                int hr = D3DCompile(src, (UIntPtr)src.Length, "InvertWithOffset.fx", IntPtr.Zero, IntPtr.Zero,
                    "main", "ps_2_0", 0, 0, out var code, out var errors);
                if (hr < 0 || code == null)
                {
                    string message = errors != null ? Marshal.PtrToStringAnsi(errors.GetBufferPointer()) ?? "" : "";
                    Logger.Log($"[夜间反色] 着色器编译失败 0x{hr:X8}: {message}");
                    return null;
                }
                var bytes = new byte[(int)code.GetBufferSize()];
                Marshal.Copy(code.GetBufferPointer(), bytes, 0, bytes.Length);
                return bytes;
            }
            catch (Exception ex)
            {
                Logger.Log("[夜间反色] 没有可用的着色器编译器，改用 CPU 反色: " + ex.Message);
                return null;
            }
        }
    }
}
