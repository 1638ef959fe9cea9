/*
 * Offers a modal pick-one dialog whose outcome comes back through callbacks instead of a return
 * value.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using Common;
using Common.Interfaces;

namespace WindowsCommon
{
    [IOCBinder(typeof(IChoiceSupplier), IOCBinderPolicy.SINGLETON)]
    class WindowsChoiceSupplier : IChoiceSupplier
    {
        public void GetChoice(ChoiceOptions allowCustomChoice, Action<string[]> resultCallback, string choiceInformation, string[] choiceList)
        {
            // The variable is declared first so the result lambda can capture the window and close
            // it before passing the results on.
            WpfControls.ChoiceSupplierWindow window = null;
            window = new WpfControls.ChoiceSupplierWindow(choiceInformation, choiceList, results =>
            {
                window.Close();
                resultCallback(results);
            });

            // BeginInvoke queues ShowDialog on the calling thread's dispatcher, so GetChoice
            // returns before the dialog appears.
            var dispatcher = Dispatcher.CurrentDispatcher;
            dispatcher.BeginInvoke(new Action(() =>
            {
                window.ShowDialog();
            }));
        }

        public void GetChoice(Action<int> resultCallback, string choiceInformation, string[] choiceList)
        {
            Action<string[]> callback = results =>
            {
                // The chosen string is mapped back to its first matching index in choiceList, or
                // -1 if no entry equals it.
                resultCallback( choiceList.ToList().FindIndex(x => string.Equals(results[0], x)));
            };
            GetChoice(ChoiceOptions.OnlyChoicesInChoiceList, callback, choiceInformation, choiceList);
        }
    }

}
