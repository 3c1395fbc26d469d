// Does Unity's part for one SkiaChart: creates it from a UXML file, styles and lays it out, sends the
// events, prints its labels and writes its texture to a PNG file.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ElvaTro.UX;
using SkiaSharp;
using UnityEngine;
using UnityEngine.UIElements;

// Matches on local name, so any namespace prefix is ignored. First throws if the file has no such
// element. The input is args[0] and the PNG is written to args[1].
var element = XDocument.Load(args[0]).Descendants().First(e => e.Name.LocalName == "ElvaTro.UX.SkiaChart");
// The chart's traits read attributes such as Json through the Attributes adapter below.
var chart = new SkiaChart.UxmlFactory().Create(new Attributes(element), new CreationContext());
chart.customStyle["--color-0"] = new Color(0.9f, 0.2f, 0.2f);
chart.customStyle["--color-1"] = new Color(0.2f, 0.4f, 0.9f);
chart.customStyle["--color-2"] = new Color(0.2f, 0.7f, 0.3f);
chart.resolvedStyle.color = new Color(0, 0, 0);
chart.resolvedStyle.unityTextOutlineColor = new Color(0.5f, 0.5f, 0.5f);
chart.resolvedStyle.unityTextOutlineWidth = 2;
chart.layout = new Rect(0, 0, 400, 200);
var data = chart.Children().First(c => c.name == "Data");
var area = chart.Children().First(c => c.name == "Chart");
// Nothing else lays out the elements, so the drawing area is set to the chart's 400x200 minus a
// 40-wide strip on the left.
area.layout = new Rect(40, 0, 360, 200);
chart.SendEvent(new CustomStyleResolvedEvent { customStyle = chart.customStyle });
chart.SendEvent(new GeometryChangedEvent());

Console.WriteLine("Scale: " + string.Join(", ", data.Children().Select(label => ((Label)label).text)));
foreach (Label label in area.Children())
    Console.WriteLine($"Point label {label.text} at left {label.style.left}, bottom {label.style.bottom}");
var texture = area.style.backgroundImage.texture;
if (texture == null)
{
    Console.WriteLine("Nothing was drawn.");
    return;
}
// Reads the bytes as four-byte RGBA rows in the top-first order that ToTexture2D copied them in,
// so the PNG is upright.
var info = new SKImageInfo(texture.width, texture.height, SKColorType.Rgba8888, SKAlphaType.Premul);
using var image = SKImage.FromPixelCopy(info, texture.GetRawTextureData());
File.WriteAllBytes(args[1], image.Encode(SKEncodedImageFormat.Png, 100).ToArray());
Console.WriteLine($"Wrote {texture.width}x{texture.height} chart to {args[1]}");

class Attributes(XElement element) : IUxmlAttributes
{
    /// <summary>
    /// A missing attribute casts to null, so the method returns false.
    /// </summary>
    public bool TryGetAttributeValue(string attributeName, out string value) =>
        (value = (string)element.Attribute(attributeName)) != null;
}
