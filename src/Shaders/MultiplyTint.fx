// MultiplyTintEffect: the page slice under a text highlight multiplied by the highlight colour
// (dark text stays dark, paper takes the colour). Compile on Windows with the DirectX SDK / Windows SDK:
//   fxc /nologo /T ps_2_0 /E main /Fo MultiplyTint.ps MultiplyTint.fx
// The program loads Shaders\MultiplyTint.ps from its folder; without it highlights are drawn as
// translucent rectangles.
sampler2D input : register(s0);
float4 tint : register(c0);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 c = tex2D(input, uv);
    return float4(c.rgb * tint.rgb, c.a);
}
