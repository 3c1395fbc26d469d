/*
 * These tests drive the chart through the stub UI layer: each one lays out a chart by hand, sets
 * its JSON and reads back the scale labels, the point labels and the raw texture bytes. LaidOut
 * builds a 400x200 chart whose drawing area starts 40 to the right and is 360x200, so every pixel
 * position below is in the area's own coordinates. Output temporarily replaces the console writer
 * to capture the warnings the chart prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElvaTro.UX;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class SkiaChartTests
{
    /// <summary>
    /// There are two series. The first has five values from 0 to 10, and the second has three
    /// values from 2 to 6.
    /// </summary>
    const string Json = "[[0,10,5,7,3],[2,4,6]]";

    /// <summary>
    /// A missing key returns false with a null value, as a UXML attribute bag would.
    /// </summary>
    class Attributes(Dictionary<string, string> values) : IUxmlAttributes
    {
        public bool TryGetAttributeValue(string attributeName, out string value) => values.TryGetValue(attributeName, out value);
    }

    /// <summary>
    /// Json is set last, after layout and colour, because setting it triggers the draw. No
    /// GeometryChangedEvent is sent here.
    /// </summary>
    static (SkiaChart chart, VisualElement data, VisualElement area) LaidOut(string json = Json, bool allowWarning = false)
    {
        var chart = new SkiaChart { AllowWarning = allowWarning };
        chart.customStyle["--color-0"] = new Color(1, 0, 0);
        chart.resolvedStyle.unityTextOutlineWidth = 4;
        chart.layout = new Rect(0, 0, 400, 200);
        var area = chart.Children().First(c => c.name == "Chart");
        area.layout = new Rect(40, 0, 360, 200);
        chart.Json = json;
        return (chart, chart.Children().First(c => c.name == "Data"), area);
    }

    static string[] Texts(VisualElement parent) => parent.Children().Select(c => ((Label)c).text).ToArray();

    /// <summary>
    /// Reads the four RGBA bytes at column x, with row y counted from the top, because ToTexture2D
    /// keeps Skia's row order. For example, (180, 136) in a 360-wide texture starts at byte
    /// (136*360+180)*4 = 196560.
    /// </summary>
    static byte[] Pixel(Texture2D texture, int x, int y) =>
        texture.GetRawTextureData().Skip((y * texture.width + x) * 4).Take(4).ToArray();

    static string Output(Action action)
    {
        // The finally block restores the real writer even if the action throws, so later tests
        // still print to the console.
        var writer = new StringWriter();
        var console = Console.Out;
        Console.SetOut(writer);
        try { action(); }
        finally { Console.SetOut(console); }
        return writer.ToString();
    }

    [Fact]
    public void DrawsScaleLinesAndLastPointLabelsFromJson()
    {
        var (_, data, area) = LaidOut();

        // The scale spans -2 to 12 in five steps of 2.8.
        Assert.Equal(new[] { "-2", "0.8", "3.6", "6.4", "9.2", "12" }, Texts(data));
        var labels = area.Children().Cast<Label>().ToArray();
        Assert.Equal(new[] { "3", "6" }, labels.Select(l => l.text));
        // Both last points sit on the right edge of the 360-wide area.
        Assert.All(labels, l => Assert.Equal(360, l.style.left));
        // Value 3 sits 5 units above the scale's bottom of -2, within a span of 14, so 200*5/14 ≈
        // 71.43.
        Assert.Equal(200f * 5 / 14, labels[0].style.bottom, 3);
        var texture = area.style.backgroundImage.texture;
        Assert.Equal((360, 200), (texture.width, texture.height));
        // Series 0 runs from (144, 171.4) to (216, 100): on its line, above it, and the filled area below.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(texture, 180, 136));
        Assert.Equal(new byte[] { 0, 0, 0, 0 }, Pixel(texture, 180, 190));
        Assert.Equal(200, Pixel(texture, 180, 120)[3]);

        // Equal values pad one unit on each end and sit in the middle.
        (_, data, area) = LaidOut("[[5,5]]");
        Assert.Equal(new[] { "4", "5", "6" }, Texts(data));
        // Value 5 lies halfway between 4 and 6, so it sits at half of the 200 height.
        Assert.Equal(100, area.Children().Cast<Label>().Single().style.bottom);
    }

    [Fact]
    public void LineWithoutColorPropertyTakesTextColorAndStartsAtFirstPoint()
    {
        var (chart, _, area) = LaidOut("[[0,10,0]]");
        // Clearing the custom style removes --color-0, so the line falls back to the text colour
        // set next. The GeometryChangedEvent then redraws.
        chart.customStyle.Clear();
        chart.resolvedStyle.color = new Color(0, 0, 1);
        chart.SendEvent(new GeometryChangedEvent());

        var texture = area.style.backgroundImage.texture;
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(texture, 180, 101));
        // Nothing joins the first point (120, 40) to the corner.
        Assert.Equal(new byte[] { 0, 0, 0, 0 }, Pixel(texture, 60, 21));
    }

    [Fact]
    public void UxmlFactorySetsJsonAndAllowWarnings()
    {
        var factory = new SkiaChart.UxmlFactory();
        // The attribute is named allowWarnings, but it sets the AllowWarning property. An empty
        // bag leaves AllowWarning at false.
        var chart = (SkiaChart)factory.Create(new Attributes(new() { ["Json"] = Json, ["allowWarnings"] = "true" }), new CreationContext());
        var plain = (SkiaChart)factory.Create(new Attributes(new()), new CreationContext());

        Assert.Equal((Json, true), (chart.Json, chart.AllowWarning));
        Assert.False(plain.AllowWarning);
    }

    [Fact]
    public void RedrawsOnLayoutWhileVisibleAndTakesSecondaryColorFromStyle()
    {
        var chart = new SkiaChart { Json = Json, visible = false };
        chart.layout = new Rect(0, 0, 400, 200);
        var data = chart.Children().First(c => c.name == "Data");

        // While the chart is hidden, a geometry change draws nothing. Once it is visible, the same
        // event produces the six scale labels.
        chart.SendEvent(new GeometryChangedEvent());
        Assert.Empty(data.Children());
        chart.visible = true;
        chart.SendEvent(new GeometryChangedEvent());
        Assert.Equal(6, data.Children().Count());

        var style = new CustomStyle { ["--chart-secondary-color"] = new Color(0, 1, 0) };
        chart.SendEvent(new CustomStyleResolvedEvent { customStyle = style });
        Assert.Equal(new Color(0, 1, 0), chart.SecondaryColor);
        // A later style with no --chart-secondary-color keeps the colour read before.
        chart.SendEvent(new CustomStyleResolvedEvent { customStyle = new CustomStyle() });
        Assert.Equal(new Color(0, 1, 0), chart.SecondaryColor);
    }

    [Fact]
    public void WarnsWhyNothingIsDrawnOnlyWhenAllowed()
    {
        // A chart that was never laid out still has NaN layout, so setting Json only warns.
        Assert.Contains("[SkiaChart] Width or height is NaN", Output(() => new SkiaChart { AllowWarning = true }.Json = Json));
        // Without AllowWarning, bad JSON prints nothing.
        Assert.Equal("", Output(() => LaidOut("[1,2")));

        var (chart, data, area) = LaidOut(allowWarning: true);
        var texture = area.style.backgroundImage.texture;
        // Rejected JSON and empty data leave the previous labels and texture in place. Only a
        // successful redraw destroys the old texture and sets a new one.
        Assert.Contains("JsonSerializationException", Output(() => chart.Json = "[1,2"));
        Assert.Contains("[SkiaChart] Data is null or empty", Output(() => chart.Json = "[[]]"));
        Assert.Equal(6, data.Children().Count());
        Assert.Same(texture, area.style.backgroundImage.texture);
        Assert.False(texture.destroyed);
        chart.Json = Json;
        Assert.True(texture.destroyed);
        Assert.False(area.style.backgroundImage.texture.destroyed);

        // With the area 9 wide, drawing is refused. The scale labels still change to those of
        // [1,2].
        area.layout = new Rect(40, 0, 9, 200);
        Assert.Contains("[SkiaChart] Width or height is NaN or less than 10", Output(() => chart.Json = "[[1,2]]"));
        Assert.Equal(new[] { "0.5", "1.5", "2.5" }, Texts(data));
    }
}
