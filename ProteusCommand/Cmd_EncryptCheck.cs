using Edge.Common.Math;

namespace ProteusCommand
{
    /// <summary>
    /// Command to perform a check on the encryption unicity.
    /// </summary>
    public class Cmd_EncryptCheck : BaseCommand
    {
        /// <summary>
        /// Command to perform a check on the encryption unicity.
        /// </summary>
        public Cmd_EncryptCheck()
            : base( false, (byte)CommandNumbers.EncryptCheck ) { }

        #region Properties

        private bool _encrypt = false;
        public bool Encrypt { get { return _encrypt; } }

        protected override bool LoadDataFromResponse( byte[] response )
        {
            _encrypt = response[ 1 ] == 1;
            return true;
        }
        #endregion
    }
}
