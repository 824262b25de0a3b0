/*
 * Turns integer readings into several OxyPlot charts: a power-versus-trigger chart, a 300-sample
 * scrolling time chart, a raw internal-signal chart and two segment bar charts. The Create methods
 * attach axes and series to their models. The updates only change points, so nothing shows on a
 * model until its Create method has run. UpdatePlots scales the inputs to percentages and writes
 * them into 101-slot tables indexed by trigger step. It also pushes one sample into the rolling
 * window through AddPoint and redraws the reference curve from Reference. UpdateGroup builds or
 * moves the red, yellow and green bars on a stat chart, found through the anonymous Tag on each
 * series.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace CoSAclass {
  /// <summary>
  /// Holds every chart's state in fields. The models and series are public and keep their identity
  /// while their points are rewritten.
  /// </summary>
  internal class Plotting {
    /// <summary>
    /// Holds one slot per integer trigger step 0..100 once UpdateGraph has reset it. A value below
    /// 0 marks a step not yet reached in this sweep and is skipped when drawing. PlotOutA and
    /// PlotInTrgC use the same layout.
    /// </summary>
    private readonly List<double> PlotOut = new();
    private readonly List<double> PlotOutA = new();
    private readonly List<double> PlotInTrgC = new();

    /// <summary>
    /// Sets the length of every rolling list below. AddPoint removes one entry and adds one per
    /// sample, so each list stays at 300 and one index loop can read all of them at the same i.
    /// </summary>
    private const int windowSize = 300;
    /// <summary>
    /// Filled with TimeCount values, but the drawn x is the list index, so this list only sets the
    /// loop length.
    /// </summary>
    private List<int> timeX = new(Enumerable.Repeat(0, windowSize));
    private List<double> timeY = new(Enumerable.Repeat(0.0, windowSize));
    private List<double> timeYAbs = new(Enumerable.Repeat(0.0, windowSize));
    private List<double> timeYLp = new(Enumerable.Repeat(0.0, windowSize));
    private List<double> timeYtrg = new(Enumerable.Repeat(0.0, windowSize));
    private List<double> timeYtrgC = new(Enumerable.Repeat(0.0, windowSize));
    /// <summary>
    /// Brake level for the time chart: clamped to 100 while the brake flag is set, and 0 otherwise.
    /// </summary>
    private List<double> brakeY = new(Enumerable.Repeat(0.0, windowSize));
    /// <summary>
    /// Holds the part of the brake value above 100, or -1 when there is none. -1 lies below the
    /// time chart's y minimum of 0, so the drag line is out of view there.
    /// </summary>
    private List<double> DragB = new(Enumerable.Repeat(0.0, windowSize));

    /// <summary>
    /// Grows by one per AddPoint and is stored only in timeX; it is never drawn.
    /// </summary>
    private int TimeCount = 0;

    /// <summary>
    /// Power-versus-trigger chart. CreateModelLine gives it fixed 0..100 axes, the brake annotation
    /// and four series.
    /// </summary>
    public PlotModel model = new() {
      Title = "Co.S.A. - Motor Power %",
      TitleFontSize = 12,
      Background = OxyColor.FromRgb(50, 50, 50),
      PlotAreaBackground = OxyColor.FromRgb(90, 90, 90),
      PlotAreaBorderColor = OxyColors.Transparent,
      TextColor = OxyColor.FromRgb(200, 200, 200)
    };

    /// <summary>
    /// Bar chart for segment timings, with no series until UpdateGroup adds bars. StatMid is set up
    /// the same way.
    /// </summary>
    public PlotModel StatMax = new() {
      Title = "Segments Max",
      TitleFontSize = 9,
      Background = OxyColor.FromRgb(50, 50, 50),
      PlotAreaBackground = OxyColor.FromRgb(90, 90, 90),
      PlotAreaBorderColor = OxyColors.Transparent,
      TextColor = OxyColor.FromRgb(200, 200, 200)
    };
    public PlotModel StatMid = new() {
      Title = "Segments Mid",
      TitleFontSize = 9,
      Background = OxyColor.FromRgb(50, 50, 50),
      PlotAreaBackground = OxyColor.FromRgb(90, 90, 90),
      PlotAreaBorderColor = OxyColors.Transparent,
      TextColor = OxyColor.FromRgb(200, 200, 200)
    };


    public PlotModel modelTime = new() {
      Title = "Co.S.A. - Real Time Output",
      TitleFontSize = 12,
      Background = OxyColor.FromRgb(50, 50, 50),
      PlotAreaBackground = OxyColor.FromRgb(90, 90, 90),
      PlotAreaBorderColor = OxyColors.Transparent,
      TextColor = OxyColor.FromRgb(200, 200, 200)
    };

    public PlotModel modelInternal = new() {
      Title = "Co.S.A. - Internal Signals",
      TitleFontSize = 12,
      Background = OxyColor.FromRgb(50, 50, 50),
      PlotAreaBackground = OxyColor.FromRgb(90, 90, 90),
      PlotAreaBorderColor = OxyColors.Transparent,
      TextColor = OxyColor.FromRgb(200, 200, 200)
    };

    public LineSeries AbsLine = new() {
      StrokeThickness = 3,
      Color = OxyColors.Green,
      MarkerType = MarkerType.Circle,
      MarkerFill = OxyColors.Green,
      MarkerSize = 4
    };
    public LineSeries InTrigC = new() {
      StrokeThickness = 3,
      Color = OxyColors.DodgerBlue,
      MarkerType = MarkerType.Circle,
      MarkerFill = OxyColors.DodgerBlue,
      MarkerSize = 4
    };
    public LineSeries OutLine = new() {
      StrokeThickness = 3,
      Color = OxyColors.Orange,
      MarkerType = MarkerType.Circle,
      MarkerFill = OxyColors.Orange,
      MarkerSize = 4
    };
    /// <summary>
    /// Alpha 85 of 255 draws the reference curve translucent. It is added last in CreateModelLine,
    /// so it lies over the other traces.
    /// </summary>
    public LineSeries ParamLine = new() {
      StrokeThickness = 2,
      Color = OxyColor.FromAColor(85, OxyColors.Magenta),
      MarkerType = MarkerType.Circle,
      MarkerFill = OxyColor.FromAColor(85, OxyColors.Magenta),
      MarkerSize = 3
    };

    public LineSeries RealTLine = new() {
      StrokeThickness = 1.0,
      Color = OxyColors.Orange,
      MarkerType = MarkerType.Circle,
      MarkerFill = OxyColors.Orange,
      MarkerSize = 2
    };
    public LineSeries RealBLine = new() {
      StrokeThickness = 1.0,
      Color = OxyColors.Red,
      MarkerType = MarkerType.Circle,
      MarkerFill = OxyColors.Red,
      MarkerSize = 2
    };

    /// <summary>
    /// Has no markers, unlike the other time-chart lines.
    /// </summary>
    public LineSeries DragLine = new() {
      StrokeThickness = 1.0,
      Color = OxyColors.LightBlue
    };

    public LineSeries RealTLInt = new() {
      StrokeThickness = 2,
      Color = OxyColors.Green,
      MarkerType = MarkerType.Circle,
      MarkerFill = OxyColors.Green,
      MarkerSize = 3
    };
    public LineSeries RealTrg = new() {
      StrokeThickness = 2,
      Color = OxyColors.Gray,
      MarkerType = MarkerType.Circle,
      MarkerFill = OxyColors.Gray,
      MarkerSize = 3
    };
    public LineSeries RealTrgC = new() {
      StrokeThickness = 2,
      Color = OxyColors.DodgerBlue,
      MarkerType = MarkerType.Circle,
      MarkerFill = OxyColors.DodgerBlue,
      MarkerSize = 3
    };
    public LineSeries RealLP = new() {
      StrokeThickness = 2,
      Color = OxyColors.GreenYellow,
      MarkerType = MarkerType.Circle,
      MarkerFill = OxyColors.GreenYellow,
      MarkerSize = 3
    };


    /// <summary>
    /// Covers the whole 0..100 square of the power chart, below the series. UpdatePlots only
    /// changes its Fill to show the MinBit and MaxBit states.
    /// </summary>
    public RectangleAnnotation brakeArea = new RectangleAnnotation {
      MinimumX = 0,
      MaximumX = 100,
      MinimumY = 0,
      MaximumY = 100,
      Fill = OxyColors.Transparent,
      Layer = AnnotationLayer.BelowSeries
    };


    /// <summary>
    /// Fixed 0..100 axes with pan and zoom off keep the chart lined up with the trigger-step
    /// tables, whose indices run 0..100.
    /// </summary>
    public void CreateModelLine() {
      LinearAxis xAxis = new() {
        Position = AxisPosition.Bottom,
        Minimum = 0,
        Maximum = 100,
        IsPanEnabled = false,
        IsZoomEnabled = false,
        Title = "Trigger %",
        FontSize = 10,
        TitleFontSize = 12,
        MajorGridlineStyle = LineStyle.Dot,
        MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
        MinorGridlineStyle = LineStyle.Dot,
        MinorGridlineColor = OxyColor.FromRgb(125, 125, 125),
        AxislineStyle = LineStyle.Solid,
        AxislineColor = OxyColor.FromRgb(200, 200, 200)
      };

      LinearAxis yAxis = new() {
        Position = AxisPosition.Left,
        Minimum = 0,
        Maximum = 100,
        IsPanEnabled = false,
        IsZoomEnabled = false,
        Title = "Power %",
        FontSize = 10,
        TitleFontSize = 12,
        MajorGridlineStyle = LineStyle.Dot,
        MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
        MinorGridlineStyle = LineStyle.Dot,
        MinorGridlineColor = OxyColor.FromRgb(125, 125, 125),
        AxislineStyle = LineStyle.Solid,
        AxislineColor = OxyColor.FromRgb(200, 200, 200)
      };

      model.Annotations.Add(brakeArea);
      model.Axes.Add(xAxis);
      model.Axes.Add(yAxis);
      model.Series.Add(AbsLine);
      model.Series.Add(OutLine);
      model.Series.Add(InTrigC);
      // Series are drawn in the order they are added.
      model.Series.Add(ParamLine);
    }

    public void CreateModelTime() {
      // No Minimum or Maximum is set, so the axis follows the data, which AddPoint places at x
      // 0..299. Labels are transparent and ticks are off.
      LinearAxis xAxis = new() {
        Position = AxisPosition.Bottom,
        IsPanEnabled = false,
        IsZoomEnabled = false,
        Title = "Time",
        FontSize = 10,
        TitleFontSize = 12,
        TextColor = OxyColors.Transparent,
        TickStyle = OxyPlot.Axes.TickStyle.None,
        MajorGridlineStyle = LineStyle.Dot,
        MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
        MinorGridlineStyle = LineStyle.Dot,
        MinorGridlineColor = OxyColor.FromRgb(125, 125, 125),
        AxislineStyle = LineStyle.Solid,
        AxislineColor = OxyColor.FromRgb(200, 200, 200)
      };

      // The top of 105 leaves room above the brake line, which AddPoint clamps at 100.
      LinearAxis yAxis = new() {
        Position = AxisPosition.Left,
        Minimum = 0,
        Maximum = 105,
        IsPanEnabled = false,
        IsZoomEnabled = false,
        Title = "Pow & Brk",
        FontSize = 10,
        TitleFontSize = 12,
        MajorGridlineStyle = LineStyle.Dot,
        MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
        MinorGridlineStyle = LineStyle.Dot,
        MinorGridlineColor = OxyColor.FromRgb(125, 125, 125),
        AxislineStyle = LineStyle.Solid,
        AxislineColor = OxyColor.FromRgb(200, 200, 200)
      };

      modelTime.Axes.Add(xAxis);
      modelTime.Axes.Add(yAxis);
      modelTime.Series.Add(RealTLine);
      modelTime.Series.Add(RealBLine);
      modelTime.Series.Add(DragLine);
    }

    public void CreateModelInternal() {
      LinearAxis xAxis = new() {
        Position = AxisPosition.Bottom,
        IsPanEnabled = false,
        IsZoomEnabled = false,
        Title = "Samples",
        FontSize = 10,
        TitleFontSize = 12,
        TextColor = OxyColors.Transparent,
        TickStyle = OxyPlot.Axes.TickStyle.None,
        MajorGridlineStyle = LineStyle.Dot,
        MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
        MinorGridlineStyle = LineStyle.Dot,
        MinorGridlineColor = OxyColor.FromRgb(125, 125, 125),
        AxislineStyle = LineStyle.Solid,
        AxislineColor = OxyColor.FromRgb(200, 200, 200)
      };

      // The range -2..1030 fits the raw 0..1023 readings that AddPoint passes to this chart
      // unscaled.
      LinearAxis yAxis = new() {
        Position = AxisPosition.Left,
        Minimum = -2,
        Maximum = 1030,
        IsPanEnabled = false,
        IsZoomEnabled = false,
        Title = "Signals",
        FontSize = 10,
        TitleFontSize = 12,
        MajorGridlineStyle = LineStyle.Dot,
        MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
        MinorGridlineStyle = LineStyle.Dot,
        MinorGridlineColor = OxyColor.FromRgb(125, 125, 125),
        AxislineStyle = LineStyle.Solid,
        AxislineColor = OxyColor.FromRgb(200, 200, 200)
      };

      modelInternal.Axes.Add(xAxis);
      modelInternal.Axes.Add(yAxis);
      modelInternal.Series.Add(RealTLInt);
      modelInternal.Series.Add(RealTrg);
      modelInternal.Series.Add(RealTrgC);
      modelInternal.Series.Add(RealLP);
    }

    /// <summary>
    /// Only axes are added here; bars come later from UpdateGroup. The 0..80 y range limits how
    /// many groups fit (see AddGroup).
    /// </summary>
    public void CreateStatMax (){
       LinearAxis Xaxis = new() {
        Position = AxisPosition.Bottom,
        Minimum = 0,
        Maximum = 700,
        IsPanEnabled = false,
        IsZoomEnabled = false,
        Title = "Time(ms)",
        FontSize = 8,
        TitleFontSize = 10,
        MajorGridlineStyle = LineStyle.Dot,
        MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
        MinorGridlineStyle = LineStyle.Dot,
        MinorGridlineColor = OxyColor.FromRgb(125, 125, 125),
        AxislineStyle = LineStyle.Solid,
        AxislineColor = OxyColor.FromRgb(200, 200, 200)
      };

      LinearAxis Yaxis = new() {
        Position = AxisPosition.Left,
        Minimum = 0,
        Maximum = 80,
        IsPanEnabled = false,
        IsZoomEnabled = false,
        FontSize = 8,
        TitleFontSize = 10,
        MajorGridlineStyle = LineStyle.Dot,
        MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
        MinorGridlineStyle = LineStyle.Dot,
        MinorGridlineColor = OxyColor.FromRgb(125, 125, 125),
        AxislineStyle = LineStyle.Solid,
        AxislineColor = OxyColor.FromRgb(200, 200, 200)
      };

      StatMax.Axes.Add(Xaxis);
      StatMax.Axes.Add(Yaxis);

    }
    /// <summary>
    /// Same axes as CreateStatMax, applied to StatMid.
    /// </summary>
    public void CreateStatMid (){
       LinearAxis Xaxis = new() {
        Position = AxisPosition.Bottom,
        Minimum = 0,
        Maximum = 700,
        IsPanEnabled = false,
        IsZoomEnabled = false,
        Title = "Time(ms)",
        FontSize = 8,
        TitleFontSize = 10,
        MajorGridlineStyle = LineStyle.Dot,
        MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
        MinorGridlineStyle = LineStyle.Dot,
        MinorGridlineColor = OxyColor.FromRgb(125, 125, 125),
        AxislineStyle = LineStyle.Solid,
        AxislineColor = OxyColor.FromRgb(200, 200, 200)
      };

      LinearAxis Yaxis = new() {
        Position = AxisPosition.Left,
        Minimum = 0,
        Maximum = 80,
        IsPanEnabled = false,
        IsZoomEnabled = false,
        FontSize = 8,
        TitleFontSize = 10,
        MajorGridlineStyle = LineStyle.Dot,
        MajorGridlineColor = OxyColor.FromRgb(200, 200, 200),
        MinorGridlineStyle = LineStyle.Dot,
        MinorGridlineColor = OxyColor.FromRgb(125, 125, 125),
        AxislineStyle = LineStyle.Solid,
        AxislineColor = OxyColor.FromRgb(200, 200, 200)
      };

      StatMid.Axes.Add(Xaxis);
      StatMid.Axes.Add(Yaxis);

    }


    /// <summary>
    /// Creates one group as three horizontal two-point bars starting at x 0: red to tmin, yellow to
    /// tnew and green to tmax. Each Tag is an anonymous object with Group, Index and Type, which
    /// UpdateGroup reads back to find and update the bars. Only the red bar gets a Title.
    /// </summary>
    private static void AddGroup(PlotModel model, string groupName, int index, double tmin, double tnew, double tmax) {
      LineSeries rLine = new LineSeries {
        Title = groupName + index.ToString(),
        Color = OxyColors.Red,
        StrokeThickness = 1,
        MarkerType = MarkerType.Circle,
        MarkerFill = OxyColors.Red,
        MarkerSize = 3,
        Tag = new { Group = groupName, Index = index, Type = "r" }
      };
      LineSeries yLine = new LineSeries {
        Color = OxyColors.Yellow,
        StrokeThickness = 1,
        MarkerType = MarkerType.Circle,
        MarkerFill = OxyColors.Yellow,
        MarkerSize = 3,
        Tag = new { Group = groupName, Index = index, Type = "y" }
      };
      LineSeries gLine = new LineSeries {
        Color = OxyColors.LimeGreen,
        StrokeThickness = 1,
        MarkerType = MarkerType.Circle,
        MarkerFill = OxyColors.LimeGreen,
        MarkerSize = 3,
        Tag = new { Group = groupName, Index = index, Type = "g" }
      };

      // Groups are 3.5 apart and bars within a group 0.8 apart: index 2 puts red at 7, yellow at
      // 7.8 and green at 8.6. On the 0..80 stat axes, index 22 tops out at 78.6, while index 23
      // starts at 80.5, above the axis.
      double yPos = (index) * 3.5;
      rLine.Points.Add(new DataPoint(0, yPos));
      rLine.Points.Add(new DataPoint(tmin, yPos));
      yLine.Points.Add(new DataPoint(0, yPos + 0.8));
      yLine.Points.Add(new DataPoint(tnew, yPos + 0.8));
      gLine.Points.Add(new DataPoint(0, yPos + 1.6));
      gLine.Points.Add(new DataPoint(tmax, yPos + 1.6));

      model.Series.Add(rLine);
      model.Series.Add(gLine);
      model.Series.Add(yLine);
    }


    /// <summary>
    /// Looks up the bars of one group by Group and Index. If none exist it creates them; otherwise
    /// it moves each bar's end to the new time and keeps its row. Both paths invalidate the model
    /// so it redraws with the new data.
    /// </summary>
    public void UpdateGroup(PlotModel model, string groupName, int index, double tmin, double tnew, double tmax) {
      // Series without a Tag are skipped before the dynamic casts. A Tag lacking Group or Index
      // would make the dynamic access throw a RuntimeBinderException.
      var groupPoints = model.Series
                              .OfType<LineSeries>()
                              .Where(s => s.Tag != null)
                              .Where(s => ((dynamic)s.Tag).Group == groupName && ((dynamic)s.Tag).Index == index)
                              .ToList();
      if (groupPoints.Count == 0) {
        AddGroup(model, groupName, index, tmin, tnew, tmax);
        model.InvalidatePlot(true);
        return;
      }
      foreach (var point in groupPoints) {
        // The row comes from the existing first point, which AddGroup always creates, so a group
        // keeps its place when updated.
        var posy = point.Points[0].Y;
        string type = ((dynamic)point.Tag).Type as string;
        // Picks the end time by the bar's Type. Any other Type gives 0, which shrinks the bar to a
        // point at x 0.
        double postg = type switch {
          "r" => tmin,
          "y" => tnew,
          "g" => tmax,
          _ => 0
        };
        point.Points.Clear();
        point.Points.Add(new DataPoint(0, posy));
        point.Points.Add(new DataPoint(postg, posy));
      }
      model.InvalidatePlot(true);
    }

    /// <summary>
    /// Writes one sample into a 101-slot table at trigger step pos. Step 0 starts a new sweep: the
    /// table is rebuilt with 0 in slot 0 and -2.5 in slots 1..100, and newValue is not stored. Any
    /// other in-range step overwrites its slot, so returning to a step replaces the old value.
    /// </summary>
    private void UpdateGraph(List<double> Plot, int pos, double newValue) {
      if (pos == 0) {
        Plot.Clear();
        Plot.Add(0);
        for(int i = 1; i <= 100; i++) {
          Plot.Add(-2.5);
        }
        return;
      }
      // Drops negative steps and steps past the end. Before the first reset the list is empty, so
      // every write is dropped.
      if (pos >= 0 && pos < Plot.Count) {
        Plot[pos] = newValue;
      }
    }

    /// <summary>
    /// Shifts the rolling window by one sample. The oldest entry of each list is removed and the
    /// new one appended. Every series is then rebuilt with x from 0 to 299, which makes the traces
    /// scroll left.
    /// </summary>
    private void AddPoint(double newY, double newYAbs, double newYtrig, double newYtrigC, double newYLP, bool brake, int brakeVal) {
      timeX.RemoveAt(0);
      timeY.RemoveAt(0);
      brakeY.RemoveAt(0);
      DragB.RemoveAt(0);
      RealTLine.Points.Clear();
      RealBLine.Points.Clear();
      DragLine.Points.Clear();

      timeYAbs.RemoveAt(0);
      timeYtrg.RemoveAt(0);
      timeYtrgC.RemoveAt(0);
      timeYLp.RemoveAt(0);
      RealTLInt.Points.Clear();
      RealLP.Points.Clear();
      RealTrg.Points.Clear();
      RealTrgC.Points.Clear();

      timeX.Add(TimeCount++);
      timeY.Add(newY);
      // Example: brake set with brakeVal 130 gives 100 here and 30 in DragB; brake clear with
      // brakeVal 40 gives 0 here and -1 in DragB.
      brakeY.Add(brake ? (brakeVal > 100 ? 100 : brakeVal) : 0);
      DragB.Add(brakeVal > 100 ? brakeVal - 100 : -1);
      timeYAbs.Add(newYAbs);
      timeYtrg.Add(newYtrig);
      timeYtrgC.Add(newYtrigC);
      // Scaled down by 2000: a reading of 2,000,000 plots at 1000, inside the -2..1030 axis.
      timeYLp.Add(newYLP / 2000.0);

      // All seven series are refilled from scratch on each sample, so each holds exactly 300
      // points.
      for (int i = 0; i < timeX.Count; i++) {
        RealTLine.Points.Add(new DataPoint(i, timeY[i]));
        RealBLine.Points.Add(new DataPoint(i, brakeY[i]));
        DragLine.Points.Add(new DataPoint(i, DragB[i]));
        RealTLInt.Points.Add(new DataPoint(i, timeYAbs[i]));
        RealTrg.Points.Add(new DataPoint(i, timeYtrg[i]));
        RealTrgC.Points.Add(new DataPoint(i, timeYtrgC[i]));
        RealLP.Points.Add(new DataPoint(i, timeYLp[i]));
      }
    }

    //Grafica
    public void UpdatePlots(int[] Xpos, int Sp1, int sp2, int sp3, int sp4, int Yzero, int Out, bool MaxBit, int Abs, int TrigC, int Trig, int Hrs, bool MinBit, int BrakePot) {
      // Integer step on the 0..100 trigger axis, truncated: Abs 512 gives 512*100/1023 = 50. Abs
      // above 1023 gives a step past 100, which UpdateGraph ignores and the drawing loop stops at
      // the end of the list.
      int absStep = Abs * 100 / 1023;
      // Out is divided by 1025, while Abs and TrigC use 1023. Out 1025 gives 100, and Out 1023
      // gives about 99.8.
      double OutP = Out * 100.0 / 1025.0;
      double absP = Abs * 100.0 / 1023.0;
      double TrigCP = TrigC * 100.0 / 1023.0;

      // All three tables share absStep, so a sample at trigger step 0 resets them together.
      UpdateGraph(PlotOut, absStep, OutP);
      UpdateGraph(PlotOutA, absStep, absP);
      UpdateGraph(PlotInTrgC, absStep, TrigCP);

      OutLine.Points.Clear();
      AbsLine.Points.Clear();
      InTrigC.Points.Clear();
      // Draws only slots 0..absStep, so each trace ends at the current trigger position. Until a
      // sample at 0 fills the lists they are empty, and nothing is drawn.
      for (int i = 0; i <= absStep && i < PlotOut.Count; i++) {
        // Skips the -2.5 placeholders, so steps not yet visited in this sweep leave a gap.
        if (PlotOut[i] >= 0) {
          OutLine.Points.Add(new DataPoint(i, PlotOut[i]));
        }
        if (PlotOutA[i] >= 0) {
          AbsLine.Points.Add(new DataPoint(i, PlotOutA[i]));
        }
        if (PlotInTrgC[i] >= 0) {
          InTrigC.Points.Add(new DataPoint(i, PlotInTrgC[i]));
        }
      }  
      // Only OutP is a percentage here. Abs, Trig, TrigC and Hrs go in raw for the internal chart,
      // and MinBit serves as the brake flag.
      AddPoint(OutP, Abs, Trig, TrigC, Hrs, MinBit, BrakePot);

      // The reference curve is rebuilt from the parameters on every call.
      var referencePoints = Reference(Xpos, Sp1, sp2, sp3, sp4, Yzero);
      ParamLine.Points.Clear();
      foreach (var point in referencePoints){
        ParamLine.Points.Add(point);        
      }
      // MinBit is tested first, so with both bits set the area turns red. No model is invalidated
      // in this method.
      if (MinBit == true) {
        brakeArea.Fill = OxyColor.FromAColor(70, OxyColors.Red);
      } else if (MaxBit == true) {
        brakeArea.Fill = OxyColor.FromAColor(70, OxyColors.Green);
      } else {
        brakeArea.Fill = OxyColors.Transparent;
      }
    }
    /// <summary>
    /// Builds a 101-point curve over trigger steps 0..100 from four slope segments. Each step adds
    /// its segment's slope to a running sum, and the sum is then rescaled to run from Yzero to
    /// targetRef.
    /// </summary>
    public List<DataPoint> Reference(int[] Xpos, int SpLine1, int SpLine2, int SpLine3, int SpLine4, int Yzero) {
      List<DataPoint> points = new List<DataPoint>();

      double[] curvePData = new double[100 + 1];
      double curvePValue = 0;
      // Only Xpos[1]..Xpos[3] are read, so the array needs at least four entries. Dividing by 10
      // maps 0..1000 onto steps 0..100 with truncation, for example 255 to 25.
      int X1P = Xpos[1] / 10;
      int X2P = Xpos[2] / 10;
      int X3P = Xpos[3] / 10;
      for (int i = 0; i <= 100; i++) {
        // Breakpoints are inclusive: with X1P 25, steps 0..25 use SpLine1 and step 26 starts
        // SpLine2. A slope of 100 adds 1.0 per step.
        double segmentP = i <= X1P ? SpLine1 / 100.0 :
                    i <= X2P ? SpLine2 / 100.0 :
                    i <= X3P ? SpLine3 / 100.0 : SpLine4 / 100.0;
        curvePValue += segmentP;
        curvePData[i] = curvePValue;
      }
      // With no negative slopes the sum never falls, so minR is the value at step 0 and maxR the
      // value at step 100.
      double minR = curvePData.Min();
      double maxR = curvePData.Max();
      // Width-weighted slope sum over 100. Breakpoints 25, 50 and 75 with all slopes 100 give
      // (2500+2500+2500+2500)/100 = 100. With Yzero 0, curvePData[i] is i+1, minR is 1 and maxR is
      // 101, so each point lands at i, a straight diagonal.
      double targetRef = ((X1P * SpLine1) + ((X2P - X1P) * SpLine2) + ((X3P - X2P) * SpLine3) + ((100 - X3P) * SpLine4)) / (100.0);
      for (int i = 0; i <= 100; i++) {
        // Rescales the running sum so it starts at Yzero and ends at targetRef. If every slope is
        // 0, maxR equals minR and the curve stays flat at Yzero.
        double curvePRef = maxR == minR ? Yzero : Yzero + (curvePData[i] - minR) * (targetRef - Yzero) / (maxR - minR);
        points.Add(new DataPoint(i, curvePRef));
      }
      return points;
    }
  }
}
