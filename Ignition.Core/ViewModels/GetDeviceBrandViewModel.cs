/*
 * Backs a confirmation prompt: it holds a bindable title and message, a string result, and a
 * callback that Ok runs with this instance. UserSaysNo stores a fixed result and then calls Ok, so
 * the callback reads the answer from Result on the instance it receives.
 */
using Common.Extensions;
using Common.Interfaces;
using Ignition.Core.Interfaces;
using Microsoft.Win32;
using Newtonsoft.Json;
using NonWindowsCommon;
using System;
using System.ComponentModel.Composition;
using System.IO.Compression;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveWait = System.Func<System.Func<System.IObservable<System.Reactive.Unit>>, System.IObservable<System.Reactive.Unit>>;

namespace Ignition.Core.ViewModels
{
    /// <summary>
    /// NonShared gives each import a fresh instance, so one prompt's result and callback are not
    /// shared with another.
    /// </summary>
    [Export(typeof(GetDeviceBrandViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]

    public class GetDeviceBrandViewModel : PropertyChangedBase, IAllowMenu
    {
        string _Message = "Are you trying to update a Pritatia device?";
        private string _Title;

        /// <summary>
        /// The no-op default lets Ok run safely after parameterless construction, and both other
        /// constructors replace a null callback with a no-op as well.
        /// </summary>
        private Action<GetDeviceBrandViewModel> OkAction = _ => { };
        public GetDeviceBrandViewModel() { }
        public GetDeviceBrandViewModel(Action<GetDeviceBrandViewModel> okAction, TimeSpan? waitTime = default)
        {
            OkAction = okAction ?? (_ => { });
        }
        public GetDeviceBrandViewModel(Action<GetDeviceBrandViewModel> okAction, string message)
        {
            OkAction = okAction ?? (_ => { });
            Message = message;
        }
        public string Title
        {
            set
            {
                _Title = value;
                this.NotifyOfPropertyChange(() => Title);
            }
            get
            {
                return _Title;
            }
        }
        public string Message
        {
            get
            {
                return _Message;
            }
            set
            {
                _Message = value;
                this.NotifyOfPropertyChange(() => Message);
            }
        }
        public void Ok()
        {
            OkAction(this);
        }
        private string _Result;

        /// <summary>
        /// Unlike Title and Message, setting Result raises no change notification, so bound views
        /// won't refresh when it changes.
        /// </summary>
        public string Result
        {
            get
            {
                return _Result;
            }
            set
            {
                _Result = value;
            }
        }

        public void SetResult(string s)
        {
            Result = s;
        }

        public void UserSaysNo()
        {
            // Result must be set before Ok so the callback sees it.
            SetResult("NOTHOLLEY");
            Ok();
        }


        public IApplicationSettingsReader SettingsReader { get; set; }
        public GenericViewHandlerDelegate SetViewHandler { get; set; }
    }
}
