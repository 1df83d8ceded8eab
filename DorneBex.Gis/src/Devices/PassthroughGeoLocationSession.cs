/*
 * Republishes a locator's position changes through a BehaviorSubject, so each subscriber gets the
 * current position at once and then every later one. The constructor seeds the subject with the
 * locator's last position and bridges its PositionChanged event into the subject. Dispose removes
 * that event bridge before disposing the subject.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;

using DorneBex.Gis.Positioning;

namespace DorneBex.Gis.Devices;

public sealed class PassthroughGeoLocationSession : IGeoLocationSession
{
    public PassthroughGeoLocationSession(IGeoLocator locator)
    {
        _locator = locator;
        _observable = new BehaviorSubject<GnssPosition>(_locator.LastReceivedPosition);

        _subscription = Observable
            .FromEventPattern<GnssPositionReceivedEventArgs>(h => _locator.PositionChanged += h,
                                                             h => _locator.PositionChanged -= h)
            .Select(p => p.EventArgs.Position)
            .StartWith(_locator.LastReceivedPosition)
            .Subscribe(p => _observable.OnNext(p));
    }

    public GnssPosition LastPosition => _locator.LastReceivedPosition;

    public void Dispose()
    {
        // Detach from the locator first; an event arriving after the subject is disposed would
        // call OnNext on a disposed BehaviorSubject, which throws ObjectDisposedException.
        _subscription.Dispose();
        _observable.Dispose();
    }

    public IObservable<GnssPosition> PositionCaptured => _observable;

    #region Fields

    readonly IGeoLocator _locator;
    readonly BehaviorSubject<GnssPosition> _observable;
    readonly IDisposable _subscription;

    #endregion
}
