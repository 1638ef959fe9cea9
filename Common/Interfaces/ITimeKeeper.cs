/*
 * Schedules periodic callbacks that get a typed parameter; the returned int id is what SetPeriod
 * and StopNotification take.
 */
using System;

namespace Common.Interfaces
{
    public interface ITimeKeeper
    {
        void SetPeriod( int timerId, float period );
        int PeriodicNotification<T>( float startOffset, float period, Action<T> onPeriod, T parameter, Action onFinished = null );
        void StopNotification( int timerId );
    }
}
