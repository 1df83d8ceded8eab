/*
 * Keeps running sums and averaged results for the emulator's sub-cycle, cycle and plot levels,
 * with separate left and right buffers; the gateway's IsRightActive picks which set CycleData,
 * PlotData and SubCycleData return on each access. Each level opens with a Begin method and closes
 * with an Update method. Each sub-cycle update adds its readings into the active cycle's sums, and
 * each cycle update averages those sums and adds the result into the active plot's sums, which the
 * plot update averages again. Tare-check results live in one shared buffer that is copied into the
 * active plot's tare fields and flags on request.
 */
namespace ELBELIA.Devices.VCG.Emulator.H2;

public class DataAggregator(EmulatedGatewayModule gateway)
{
    /// <summary>
    /// Re-evaluated on every access, so code that reads it before and after IsRightActive changes
    /// works on different buffers.
    /// </summary>
    public CycleDataBuffer CycleData => Gateway.IsRightActive ? RightCycleData : LeftCycleData;

    public CycleDataBuffer LeftCycleData { get; private set; } = new();

    public PlotDataBuffer LeftPlotData { get; private set; } = new();

    public SubCycleBuffer LeftSubCycleData { get; private set; } = new();

    public EmulatedGatewayModule Gateway { get; } = gateway;
    public PlotDataBuffer PlotData => Gateway.IsRightActive ? RightPlotData : LeftPlotData;
    public CycleDataBuffer RightCycleData { get; private set; } = new();
    public PlotDataBuffer RightPlotData { get; private set; } = new();
    public SubCycleBuffer RightSubCycleData { get; private set; } = new();
    public SubCycleBuffer SubCycleData => Gateway.IsRightActive ? RightSubCycleData : LeftSubCycleData;
    public TareCheckBuffer TareCheckData { get; private set; } = new();

    public void BeginCycle()
    {
        // Clears only the sums, count and flags used to build the next average; the previous
        // cycle's averaged results and Pending values stay until the next Update or UpdatePre
        // overwrites them.
        CycleData.Flags = 0;
        CycleData.TestWeightSum = 0f;
        CycleData.BulkDensitySum = 0f;
        CycleData.MoistureSum = 0f;
        CycleData.MoistureVoltageSum = 0f;
        CycleData.TestWeightQSum = 0f;
        CycleData.ChamberWeightSum = 0f;
        CycleData.AggregateCount = 0;
        CycleData.HasValidSubCycle = false;
        // Counter is a byte, so incrementing from 255 wraps to 0; the sub-cycle counter restarts
        // so the first BeginSubCycle yields 1.
        CycleData.Counter += 1;
        SubCycleData.Counter = 0;
    }

    public void BeginPlot()
    {
        PlotData.WeightSum = 0f;
        PlotData.UncompensatedWeightSum = 0f;
        PlotData.TestWeightSum = 0f;
        PlotData.BulkDensitySum = 0f;
        PlotData.MoistureSum = 0f;
        PlotData.AggregateCount = 0;

        // If this device isobserver mode, and we are not already in a plot or are the
        //  right observer, increment the counter by an extra 1. If we are the left observer
        //      start the plot counter at 1 
        if (Gateway.IsDoubleObserverDevice())
        {
            // Left and right each keep their own PlotData, so in double-observer mode the two
            // sides interleave: the left side goes 1, 3, 5 and the right side steps by 2 from 0,
            // giving 2, 4, 6; a left buffer already non-zero also steps by 2, e.g. 3 becomes 5.
            if (Gateway.IsRightActive || PlotData.Counter != 0)
            {
                PlotData.Counter += 2;
            }
            else
            {
                PlotData.Counter = 1;
            }
        }
        else
        {
            // Otherwise each side counts plots one by one, starting at 1 after a reset.
            PlotData.Counter += 1;
        }
        // These are the active side's buffers, so only that side's cycle and sub-cycle numbering
        // restarts with the new plot.
        CycleData.Counter = 0;
        SubCycleData.Counter = 0;
    }

    public void BeginSubCycle()
    {
        // Update rebuilds the flags anyway; clearing them here stops a sub-cycle that is never
        // updated from carrying the previous flags.
        SubCycleData.Flags = 0;
        SubCycleData.Counter += 1;
    }

    public void Reset()
    {
        // Replaces every buffer with a new instance instead of clearing fields, so all counters
        // return to 0, and any reference taken to an old buffer keeps its old values.
        ResetSubCycleData();
        ResetCycleData();
        ResetPlotData();
        ResetTareCheckData();
    }

    public void ResetCycleData()
    {
        LeftCycleData = new CycleDataBuffer();
        RightCycleData = new CycleDataBuffer();
    }

    public void ResetPlotData()
    {
        LeftPlotData = new PlotDataBuffer();
        RightPlotData = new PlotDataBuffer();
    }

    public void ResetSubCycleData()
    {
        LeftSubCycleData = new SubCycleBuffer();
        RightSubCycleData = new SubCycleBuffer();
    }

    public void ResetTareCheckData()
    {
        TareCheckData = new TareCheckBuffer();
    }

    public void UpdateCycleData()
    {
        // Must follow UpdatePreCycleData for the same cycle, because Update copies the Pending
        // values that UpdatePre latched.
        CycleData.Update(Gateway);
    }

    public void UpdatePlotData()
    {
        PlotData.Update(Gateway);
    }

    public void UpdatePlotTareCheckData()
    {
        // Copies the shared tare-check buffer into whichever plot buffer is active at the time of
        // the call.
        PlotData.UpdateTareCheck(Gateway);
    }

    public void UpdatePreCycleData(bool isOverflowTrip)
    {
        CycleData.UpdatePre(Gateway, isOverflowTrip);
    }

    public void UpdateSubCycleData()
    {
        SubCycleData.Update(Gateway);
    }

    /// <summary>
    /// Nothing in this class sets its fields; PlotDataBuffer.UpdateTareCheck reads the three values
    /// and the four Warn bits.
    /// </summary>
    public class TareCheckBuffer
    {
        [Flags]
        public enum TareCheckFlags
        {
            WarnWeight = 0x01,
            WarnMoisture = 0x02,
            WarnTestWeight = 0x04,
            WarnLevelDetect = 0x08,
            WeightChecked = 0x10,
            MoistureChecked = 0x20,
            TestWeightChecked = 0x40,
            LevelDetectChecked = 0x80
        }

        public TareCheckFlags Flags { get; set; }
        public float Moisture { get; set; }
        public float TestWeight { get; set; }
        public float Weight { get; set; }
    }

    public class SubCycleBuffer
    {
        [Flags]
        public enum SubCycleFlags
        {
            Flush = 1,
            MinimumWeightNotMet = 2,
            ChamberMinimumWeightNotMet = 4
        }

        public float AbsolulteMoistureVoltage { get; set; }
        public float BulkDensity { get; set; }

        /// <summary>
        /// Set to 0 by BeginCycle and BeginPlot and incremented by BeginSubCycle.
        /// </summary>
        public byte Counter { get; set; }

        public float CTWEOP { get; set; }
        public float EM2SupplyVoltage { get; set; }
        public SubCycleFlags Flags { get; set; }

        public bool IsRightObserver { get; set; }
        public byte LastCounter { get; set; }
        public float LoadCell3Voltage { get; set; }
        public float Moisture { get; set; }
        public float OscillatorFrequency { get; set; }
        public float OscillatorVoltage { get; set; }
        public byte PlotCycleCounter { get; set; }
        public float ProbeTemperature { get; set; }
        public float RemainingWeight { get; set; }

        public float TestWeight { get; set; }
        public float UncompensatedWeight { get; set; }
        public float UTWEOP { get; set; }
        public float Weight { get; set; }

        /// <summary>
        /// Snapshots the provider's current readings and folds them into the active cycle buffer's
        /// sums, so it must run after BeginCycle has cleared those sums.
        /// </summary>
        public void Update(EmulatedGatewayModule gateway)
        {
            var provider = gateway.DataProvider;
            var aggregator = gateway.DataAggregator.CycleData;
            Weight = provider.ChamberWeight;
            UncompensatedWeight = provider.UncompensatedChamberWeight;
            // Weight still outside the chamber, e.g. total 12.0 and chamber 4.5 give 7.5.
            RemainingWeight = provider.Weight - provider.ChamberWeight;
            Moisture = provider.Moisture;
            TestWeight = provider.TestWeight;
            BulkDensity = provider.BulkDensity;
            LoadCell3Voltage = provider.LoadCell3Voltage;
            CTWEOP = provider.CTWEOP;
            UTWEOP = provider.UTWEOP;

            AbsolulteMoistureVoltage = provider.AbsoluteMoistureVoltage;
            OscillatorVoltage = provider.OscillatorVoltage;
            OscillatorFrequency = provider.OscillatorFrequency;
            ProbeTemperature = provider.MoistureTemperature;
            EM2SupplyVoltage = provider.MoistureSupplyVoltage;

            IsRightObserver = gateway.IsRightActive;

            // Packs the low 4 bits of the plot counter into the high nibble and the low 4 bits of
            // the cycle counter into the low nibble, e.g. plot 19 (0x13) and cycle 5 give 0x35.
            PlotCycleCounter = (byte)(((gateway.DataAggregator.PlotData.Counter & 0x0F) << 4) |
                (gateway.DataAggregator.CycleData.Counter & 0x0F));

            // Both weight flags are raised only while harvesting; e.g. with FullChamberWeight 10,
            // a chamber weight below 5 sets ChamberMinimumWeightNotMet.
            Flags = (gateway.Flushing ? SubCycleFlags.Flush : 0) |
                ((RemainingWeight < gateway.MinWeightThreshold) && gateway.Harvesting ? SubCycleBuffer.SubCycleFlags.MinimumWeightNotMet : 0) |
                ((Weight < gateway.FullChamberWeight / 2f) && gateway.Harvesting ? SubCycleBuffer.SubCycleFlags.ChamberMinimumWeightNotMet : 0);
            LastCounter = Counter;

            aggregator.TestWeightSum += TestWeight;
            aggregator.BulkDensitySum += BulkDensity;
            aggregator.MoistureSum += Moisture;
            aggregator.TestWeightQSum += provider.TestWeightQ;
            aggregator.ChamberWeightSum += Weight;
            // Summed as a difference from MoistureTareVoltage, so the cycle's MoistureVoltage is
            // the average offset from that tare voltage.
            aggregator.MoistureVoltageSum += AbsolulteMoistureVoltage - gateway.MoistureTareVoltage;
            aggregator.AggregateCount++;
            // HasValidSubCycle is set only here and cleared only by BeginCycle, so one qualifying
            // sub-cycle is enough for the whole cycle; Flush alone does not disqualify a
            // sub-cycle, and OverrideThreshold accepts any.
            if ((Flags & (SubCycleFlags.MinimumWeightNotMet | SubCycleFlags.ChamberMinimumWeightNotMet)) == 0 || gateway.OverrideThreshold)
            {
                aggregator.HasValidSubCycle = true;
            }
        }
    }

    /// <summary>
    /// Holds two kinds of input: sums fed by sub-cycle updates and Pending values latched by
    /// UpdatePre, both turned into the published fields by Update.
    /// </summary>
    public class CycleDataBuffer
    {
        [Flags]
        public enum CycleFlags
        {
            Flush = 1,
            Overflow = 2,
            MinimumWeightNotMet = 4
        }

        public float AccelerometerEOP { get; set; }
        public int AggregateCount { get; set; }
        public float BulkDensity { get; set; }

        public float BulkDensitySum { get; set; }
        public float ChamberWeight { get; set; }
        public float ChamberWeightSum { get; set; }

        /// <summary>
        /// The byte that holds the cycle counter in the lower 4 bits of the byte.
        /// </summary>
        public byte Counter { get; set; }

        public float CPWEOP { get; set; }
        public CycleFlags Flags { get; set; }
        public bool HasValidSubCycle { get; set; }
        public bool IsPendingCycleOverflowTripped { get; set; }
        public bool IsRightObserver { get; set; }
        public byte LastCounter { get; set; }
        public float LoadCell1Voltage { get; set; }
        public float LoadCell2Voltage { get; set; }
        public float Moisture { get; set; }
        public float MoistureSum { get; set; }
        public float MoistureVoltage { get; set; }
        public float MoistureVoltageSum { get; set; }
        public float PendingAccelerometerEOP { get; set; }
        public float PendingCPWEOP { get; set; }
        public float PendingLoadCell1Voltage { get; set; }
        public float PendingLoadCell2Voltage { get; set; }
        public float PendingPlotWeightQ { get; set; }
        public float PendingUncompensatedWeight { get; set; }
        public float PendingUPWEOP { get; set; }

        public float PendingWeight { get; set; }

        /// <summary>
        /// The byte that holds the plot counter that rolls from 0 to 255, independently of the cycle counter.
        /// </summary>
        public byte PlotCounterL { get; set; }
        public float PlotWeightQ { get; set; }

        public float TestWeight { get; set; }
        public float TestWeightQ { get; set; }
        public float TestWeightQSum { get; set; }
        public float TestWeightSum { get; set; }
        public float UncompensatedWeight { get; set; }
        public float UPWEOP { get; set; }
        public float Weight { get; set; }


        public void Update(EmulatedGatewayModule gateway)
        {
            var plot = gateway.DataAggregator.PlotData;
            // AggregateCount is the number of sub-cycle updates since BeginCycle; with none, the
            // sums are also 0, so these float divisions give NaN rather than throwing.
            TestWeight = TestWeightSum / AggregateCount;
            BulkDensity = BulkDensitySum / AggregateCount;
            Moisture = MoistureSum / AggregateCount;
            TestWeightQ = TestWeightQSum / AggregateCount;
            ChamberWeight = ChamberWeightSum / AggregateCount;
            MoistureVoltage = MoistureVoltageSum / AggregateCount;

            // These come from the last UpdatePre, not from the sub-cycle sums.
            Weight = PendingWeight;
            UncompensatedWeight = PendingUncompensatedWeight;
            LoadCell1Voltage = PendingLoadCell1Voltage;
            LoadCell2Voltage = PendingLoadCell2Voltage;
            CPWEOP = PendingCPWEOP;
            UPWEOP = PendingUPWEOP;
            AccelerometerEOP = PendingAccelerometerEOP;

            PlotWeightQ = PendingPlotWeightQ;

            IsRightObserver = gateway.IsRightActive;
            // Keeps the full low byte of the plot counter, e.g. 300 becomes 44, unlike the 4-bit
            // copy in SubCycleBuffer.PlotCycleCounter.
            PlotCounterL = (byte)(plot.Counter & 0xFF);
            LastCounter = Counter;


            // MinimumWeightNotMet here means no sub-cycle in this cycle qualified.
            Flags = (gateway.Flushing ? CycleFlags.Flush : 0) |
                (IsPendingCycleOverflowTripped ? CycleFlags.Overflow : 0) |
                (!HasValidSubCycle ? CycleFlags.MinimumWeightNotMet : 0);


            // Weights reach the plot from every cycle, but test weight, bulk density and moisture
            // only from cycles with no flag set, and only those cycles count toward the plot's
            // averages.
            plot.WeightSum += Weight;
            plot.UncompensatedWeightSum += UncompensatedWeight;
            if ((Flags & (CycleFlags.Flush | CycleFlags.Overflow | CycleFlags.MinimumWeightNotMet)) == 0)
            {
                plot.TestWeightSum += TestWeight;
                plot.BulkDensitySum += BulkDensity;
                plot.MoistureSum += Moisture;
                plot.AggregateCount++;
            }

        }

        /// <summary>
        /// Latches weights, voltages and the overflow state into the Pending fields; they become
        /// visible only when Update copies them, so a second UpdatePre before Update replaces the
        /// first.
        /// </summary>
        public void UpdatePre(EmulatedGatewayModule gateway, bool isOverflowTrip)
        {
            var provider = gateway.DataProvider;
            PendingWeight = provider.Weight;
            PendingUncompensatedWeight = provider.UncompensatedWeight;
            PendingLoadCell1Voltage = provider.LoadCell1Voltage;
            PendingLoadCell2Voltage = provider.LoadCell2Voltage;
            PendingCPWEOP = provider.CPWEOP;
            PendingUPWEOP = provider.UPWEOP;
            PendingAccelerometerEOP = provider.AccelerometerEOP;
            PendingPlotWeightQ = provider.PlotWeightQ;

            IsPendingCycleOverflowTripped = isOverflowTrip;
        }
    }

    public class PlotDataBuffer
    {
        [Flags]
        public enum PlotFlags
        {
            WeightTareWarning = 0x01,
            TestWeightTareWarning = 0x02,
            MoistureTareWarning = 0x04,
            LevelDetectTareWarning = 0x08
        }

        public int AggregateCount { get; set; }
        public float BulkDensity { get; set; }

        public float BulkDensitySum { get; set; }
        public int Counter { get; set; }

        public PlotFlags Flags { get; set; }
        public bool IsRightObserver { get; set; }
        public int LastCounter { get; set; }
        public float Moisture { get; set; }
        public float MoistureSum { get; set; }
        public float MoistureTareCheck { get; set; }
        public float TestWeight { get; set; }
        public float TestWeightSum { get; set; }
        public float TestWeightTareCheck { get; set; }
        public float UncompensatedWeight { get; set; }
        public float UncompensatedWeightSum { get; set; }
        public float Weight { get; set; }
        public float WeightSum { get; set; }
        public float WeightTareCheck { get; set; }

        public void Update(EmulatedGatewayModule gateway)
        {
            // Weight and UncompensatedWeight are totals over all cycles in the plot, while the
            // other three are averages over only the unflagged cycles in AggregateCount, giving
            // NaN when none were counted.
            Weight = WeightSum;
            UncompensatedWeight = UncompensatedWeightSum;
            TestWeight = TestWeightSum / AggregateCount;
            BulkDensity = BulkDensitySum / AggregateCount;
            Moisture = MoistureSum / AggregateCount;

            IsRightObserver = gateway.IsRightActive;
            LastCounter = Counter;
        }

        public void UpdateTareCheck(EmulatedGatewayModule gateway)
        {
            WeightTareCheck = gateway.DataAggregator.TareCheckData.Weight;
            TestWeightTareCheck = gateway.DataAggregator.TareCheckData.TestWeight;
            MoistureTareCheck = gateway.DataAggregator.TareCheckData.Moisture;
            // Bits are mapped by name, not copied, because the enums order them differently:
            // WarnMoisture is 0x02 but MoistureTareWarning is 0x04. Flags are only ORed in, so
            // bits already set on this plot buffer stay set.
            if (gateway.DataAggregator.TareCheckData.Flags.HasFlag(TareCheckBuffer.TareCheckFlags.WarnWeight))
            {
                Flags |= PlotFlags.WeightTareWarning;
            }

            if (gateway.DataAggregator.TareCheckData.Flags.HasFlag(TareCheckBuffer.TareCheckFlags.WarnTestWeight))
            {
                Flags |= PlotFlags.TestWeightTareWarning;
            }

            if (gateway.DataAggregator.TareCheckData.Flags.HasFlag(TareCheckBuffer.TareCheckFlags.WarnMoisture))
            {
                Flags |= PlotFlags.MoistureTareWarning;
            }

            if (gateway.DataAggregator.TareCheckData.Flags.HasFlag(TareCheckBuffer.TareCheckFlags.WarnLevelDetect))
            {
                Flags |= PlotFlags.LevelDetectTareWarning;
            }
        }
    }
}
