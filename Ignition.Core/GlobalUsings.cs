// The view models take their change notification from Caliburn.Micro; only this one name is
// imported, so Caliburn's own ILog does not clash with Common.Interfaces.ILog.
global using PropertyChangedBase = Caliburn.Micro.PropertyChangedBase;
