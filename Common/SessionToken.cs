/*
 * Holds the session token and serial number in one MEF-shared instance, so every importer of
 * ISessionToken sees the same values; Token reads "UNSET" until it is assigned.
 */
using System.ComponentModel.Composition;
using Common.Interfaces;

namespace Common
{
    [Export(typeof(ISessionToken))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class SessionToken : ISessionToken
    {
        private string _Token = "UNSET";
        public string Token
        {
            get
            {
                return _Token;
            }
            set
            {
                _Token = value;
            }
        }

        public string SerialNumber {get;set;}
    }
}
