/*
 * Darkens whatever lies behind it by remapping screen pixels through a lookup table built from a
 * palette. It covers either the parent's whole area or the rectangles that Rects returns, asked
 * again on every draw. The shader material is built once and shared by every instance.
 */
using System;
using System.Collections.Generic;
using Godot;
using OpenSWR.Data;

public partial class Darkened : Control
{
  private static ShaderMaterial _material;

  public Func<IEnumerable<Rect2>> Rects { get; set; }

  public Darkened()
  {
    ShowBehindParent = true;
    MouseFilter = MouseFilterEnum.Ignore;
    Material = _material ?? (_material = Build());
  }

  private static ShaderMaterial Build()
  {
    // If the indexed bitmap is missing, 768 zero bytes stand in as the palette.
    var palette = Assets.Indexed(900, "STRATEGY.DLL")?.Palette ?? new byte[768];
    // Channels are divided by 6 in the shader, so 255 / 6 = 42 gives indices 0 to 42, which is 43
    // steps. The table is 43*43 wide (r + 43*g) and 43 tall (b).
    const int steps = 43;
    var lut = ImageTexture.CreateFromImage(
      Image.CreateFromData(steps * steps, steps, false, Image.Format.Rgb8, Darkening.Lut(palette))
    );
    var shader = new Shader()
    {
      Code =
        "shader_type canvas_item; uniform sampler2D screen : hint_screen_texture, filter_nearest; uniform sampler2D lut : filter_nearest; void fragment() { ivec3 c = ivec3(round(texture(screen, SCREEN_UV).rgb * 255.0)) / 6;"
        + $" COLOR = vec4(texelFetch(lut, ivec2(c.r + {steps} * c.g, c.b), 0).rgb, 1.0); }}",
    };
    var material = new ShaderMaterial() { Shader = shader };
    material.SetShaderParameter("lut", lut);
    return material;
  }

  public override void _Draw()
  {
    if (Rects is null)
    {
      // The fill color does not matter, because the shader replaces each pixel's color with the
      // table entry; the rect only marks where the shader runs.
      DrawRect(new Rect2(Vector2.Zero, GetParent<Control>().Size), Colors.White);
      return;
    }
    foreach (var rect in Rects())
      DrawRect(rect, Colors.White);
  }
}
