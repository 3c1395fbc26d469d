/*
 * Draws one or more numeric series from a JSON array of arrays as line charts with a filled area,
 * inside a UI Toolkit element. Changes to Json, SecondaryColor, geometry or resolved custom styles
 * all call Rebuild. Rebuild parses the data, refills a column of value labels and renders every
 * series with SkiaSharp onto an offscreen surface. The surface becomes a Texture2D, which is set
 * as the chart container's background image and kept in a field so the next rebuild can destroy
 * it. Rebuild stops early when layout sizes are NaN or the data cannot be read or is empty.
 */
using System;
using System.Linq;
using ElvaTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using UnityEngine;
using UnityEngine.UIElements;

namespace ElvaTro.UX
{
    public class SkiaChart : VisualElement
    {
        private string _json;

        private Color _secondaryColor;
        /// <summary>
        /// Texture from the last completed render, owned here and destroyed before it is replaced.
        /// </summary>
        private Texture2D _texture;
        #region Constructor

        public SkiaChart()
        {
            // Layout sizes are NaN until the first layout pass, so this callback draws the chart
            // once real dimensions exist and redraws on every resize while visible.
            RegisterCallback<GeometryChangedEvent>(_ =>
            {
                if (visible)
                    Rebuild();
            });
            RegisterCallback<CustomStyleResolvedEvent>(OnCustomStyleResolved);
            // Row direction puts the value-label column beside the chart, and flexGrow gives the
            // chart the remaining width.
            style.flexDirection = FlexDirection.Row;
            _dataContainer = this.Create<VisualElement>();
            _chartContainer = this.Create<VisualElement>();
            _chartContainer.style.flexGrow = 1;

            // SpaceBetween pushes the first and last value labels to the ends of the column, so
            // they line up with the padded min and max.
            _dataContainer.style.justifyContent = Justify.SpaceBetween;

            _dataContainer.name = "Data";
            _chartContainer.name = "Chart";
        }
        #endregion

        #region Functions

        private readonly VisualElement _dataContainer, _chartContainer;

        /// <summary>
        /// Redraws even when --chart-secondary-color is absent, because the per-series --color-k
        /// values read during drawing also come from custom styles.
        /// </summary>
        private void OnCustomStyleResolved(CustomStyleResolvedEvent evt)
        {
            if (evt.customStyle.TryGetValue(new CustomStyleProperty<Color>("--chart-secondary-color"), out Color value))
            {
                _secondaryColor = value;
            }
            Rebuild();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Expects a JSON array of numeric arrays such as [[1,2,3],[4,5]], where each inner array
        /// is one series; every assignment redraws.
        /// </summary>
        public string Json
        {
            get => _json;
            set
            {
                _json = value;
                Rebuild();
            }
        }
        public bool AllowWarning { get; set; }

        public Color SecondaryColor
        {
            get => _secondaryColor;
            set
            {
                _secondaryColor = value;
                Rebuild();
            }
        }
        #endregion

        #region Methods

        void Rebuild()
        {
            if (float.IsNaN(layout.width)||float.IsNaN(layout.height))
            {
                if (AllowWarning)
                    BIT4Log.Log<SkiaChart>("Width or height is NaN",ConsoleColor.White);
                return;
            }
            JArray[] datas;
            float[] rows;
            try
            {
                // An exception from parsing, or from converting an inner array to float[], is
                // caught below and ends the rebuild before any child is cleared.
                datas = JsonConvert.DeserializeObject<JArray[]>(Json);
                rows = datas.SelectMany(x => x.ToObject<float[]>()).ToArray();
            }
            catch (Exception e)
            {
                if (AllowWarning)
                    Debug.LogException(e);
                return;
            }

            // An empty outer array, or inner arrays that are all empty, yields no values and stops
            // here.
            if (rows == null || rows.Length == 0)
            {
                if (AllowWarning)
                    BIT4Log.Log<SkiaChart>("Data is null or empty", ConsoleColor.White);
                return;
            }

            _dataContainer.Clear();
            _chartContainer.Clear();

            // ColumnReverse places the label for i = 0, the minimum, at the bottom.
            _dataContainer.style.flexDirection = FlexDirection.ColumnReverse;

            // Min and max span all series together, so every series is drawn against one shared
            // vertical scale.
            var max = rows.Max();
            var min = rows.Min();
            var range = max - min;

            // rowCount is the length of the longest series and sets both the padding step and the
            // number of label intervals.
            var rowCount = datas.Max(x => x.Count);
            // If every value is equal, range is zero; a range of rowCount pads one unit on each end
            // instead, so the points sit in the middle.
            if (range == 0) range = rowCount;
            // Padding by range / rowCount keeps the extreme points off the edges. For example,
            // values 2 to 10 with a longest series of 4 give range 8 and step 2, so min becomes 0,
            // max 12 and range 12.
            max += range / rowCount;
            min -= range / rowCount;
            range = max - min;


            // rowCount + 1 labels divide the padded range evenly; for the example above they read
            // 0, 3, 6, 9 and 12.
            for (var i = 0; i <= rowCount; i++)
            {
                var dataLabel = _dataContainer.Create<Label>();
                var f = (float)i / rowCount;
                var number = Mathf.Lerp(min, max, f);
                dataLabel.text = Math.Round(number, 2).ToString();
            }

            // This check comes after the labels are rebuilt, so a chart container under 10 pixels
            // still gets fresh value labels but no new texture.
            if (float.IsNaN(_chartContainer.layout.width) || _chartContainer.layout.width < 10 ||
                float.IsNaN(_chartContainer.layout.height) || _chartContainer.layout.height < 10)
            {
                if (AllowWarning)
                    BIT4Log.Log<SkiaChart>("Width or height is NaN or less than 10",ConsoleColor.White);
                return;
            }

            var imageInfo = new SKImageInfo((int)_chartContainer.layout.width, (int)_chartContainer.layout.height, SKColorType.Rgba8888, SKAlphaType.Premul);

            using var surface = SKSurface.Create(imageInfo);
            using var canvas = surface.Canvas;
            // Line paint for the series; its width comes from the text outline width style, and
            // its colour is set per series below.
            using var paint = new SKPaint
            {
                StrokeWidth = resolvedStyle.unityTextOutlineWidth,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
            };
            // Paint for the vertical line dropped from each point to the y = 0 edge.
            using var axisPaint = new SKPaint
            {
                Color = resolvedStyle.unityTextOutlineColor.ToSKColor(),
                StrokeWidth = 1,
                Style = SKPaintStyle.Stroke,
            };

            using var fillPaint = new SKPaint
            {
                Color = new SKColor(200, 200, 200,200),
                Style = SKPaintStyle.Fill,
            };

            for (var k = 0; k < datas.Length; k++)
            {
                var data = datas[k];
                // Each point is released into this buffer at the end of its iteration. A point got
                // back from the buffer in the next iteration is joined to the current point by a
                // line.
                var previousPointBuffer = new DoubleBuffer<SKPoint>();
                SKPoint previousPoint = default;
                // rows now holds this series alone, so x spacing divides the full width by this
                // series' own length, and a shorter series is stretched across the same width.
                rows = data.ToObject<float[]>();
                // The closed path fills the area between the line and the bottom edge.
                using var path = new SKPath()
                {
                    FillType = SKPathFillType.EvenOdd,
                };
                // The path starts on the y = 0 edge so that, once closed after the last point, it
                // encloses the area under the line.
                path.MoveTo(0,0);
                path.LineTo(0,0);

                // A single-value series always uses the text colour. Longer series k take
                // --color-k, for example --color-0 for the first, and fall back to the text
                // colour.
                if (data.Count != 1)
                {
                    if (customStyle.TryGetValue(new CustomStyleProperty<Color>($"--color-{k}"), out Color value))
                    {
                        paint.Color = value.ToSKColor();
                    }else
                        paint.Color = resolvedStyle.color.ToSKColor();
                }
                else paint.Color = resolvedStyle.color.ToSKColor();

                for (var i = 1; i <= rows.Length; i++)
                {
                    var row = rows[i - 1];

                    // Because i starts at 1, points sit at the right end of equal slots: width 300
                    // with 3 values gives x = 100, 200 and 300, with no point at x = 0.
                    var x = (float)imageInfo.Width / rows.Length * i;
                    // f is the value's fraction of the padded range; with min 0 and range 12, a
                    // value of 6 gives f = 0.5 and y at half the height.
                    var f = (row - min) / range;
                    var y = imageInfo.Height * f;

                    var point = new SKPoint(x, y);

                    if (previousPointBuffer.TryGetRelease(ref previousPoint))
                    {
                        canvas.DrawLine(previousPoint, point, paint);
                    }
                    // Only the last value of each series gets a label, placed at the point's x and
                    // using its y as a bottom offset, rounded to two decimals in invariant
                    // culture.
                    if (i == rows.Length)
                    {
                        var pointLabel = _chartContainer.Create<Label>();
                        pointLabel.text = Math.Round(row, 2).ToString(System.Globalization.CultureInfo.InvariantCulture);

                        pointLabel.style.position = Position.Absolute;
                        pointLabel.style.left = x;
                        pointLabel.style.bottom = y;
                    }


                    canvas.DrawLine(x, 0, x, y, axisPaint);
                    path.LineTo(x,y);
                    previousPointBuffer.Release(point);
                }
                // Dropping to (width, 0) returns the path to the y = 0 edge so that closing it
                // bounds the filled area.
                path.LineTo(imageInfo.Width, 0);
                path.Close();
                canvas.DrawPath(path, fillPaint);
            }
            

            // The previous texture is destroyed, as Unity frees a texture's native memory only then.
            if (_texture != null)
                UnityEngine.Object.Destroy(_texture);
            _texture = imageInfo.ToTexture2D(surface);
            _chartContainer.style.backgroundImage = new(_texture);
        }
        #endregion

        #region Nested Types

        public new class UxmlTraits : VisualElement.UxmlTraits
        {
            readonly UxmlStringAttributeDescription m_JsonAttribute = new UxmlStringAttributeDescription { name = "Json" };
            readonly UxmlBoolAttributeDescription m_allowWarningsAttribute = new()
            {
                name = "allowWarnings",
                defaultValue = false
            };

            public override void Init(VisualElement ve, IUxmlAttributes bag, CreationContext cc)
            {
                base.Init(ve, bag, cc);

                var skiaChart = (SkiaChart)ve;
                // Json is assigned before AllowWarning, so the rebuild triggered by the Json
                // setter runs before the allowWarnings attribute is applied.
                skiaChart.Json = m_JsonAttribute.GetValueFromBag(bag, cc);
                skiaChart.AllowWarning = m_allowWarningsAttribute.GetValueFromBag(bag, cc);
            }
        }
        public new class UxmlFactory : UxmlFactory<SkiaChart, UxmlTraits> { }

        #endregion
    }
}
