/*
 * Publishes nullable moisture, test weight and yield averages for one RepetitiveId. Each average
 * has a Recalculating event and a Changed event. RequestRecalculate and ChangeYieldSettings are
 * the entry points, and the provider is disposable.
 */
using ELBELIA.Alta.Storage.Map;
using System;

namespace ELBELIA.Alta.Map;

public interface IAverageProvider : IDisposable
{
    double? MoistureAverage { get; }

    RepetitiveId RepetitiveId { get; }

    double? TestWeightAverage { get; }

    double? YieldAverage { get; }

    void ChangeYieldSettings(YieldSettings yieldSettings);

    event EventHandler MoistureAverageChanged;

    event EventHandler RecalculatingMoistureAverage;

    event EventHandler RecalculatingTestWeightAverage;

    event EventHandler RecalculatingYieldAverage;

    void RequestRecalculate();

    event EventHandler TestWeightAverageChanged;

    event EventHandler YieldAverageChanged;
}
