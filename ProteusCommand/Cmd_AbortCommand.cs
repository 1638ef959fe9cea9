namespace ProteusCommand
{
    /// <summary>
    /// Command for aborting the commponent command when an interrupt occurs while communicating with the Radio and sending commands to the device.
    /// </summary>
    public class Cmd_AbortCommand : BaseCommand
    {
        #region Member Variables

        private const byte _success_BitMask = 0x01;    // Success: 0 = Success, 1 = Fail.

        private byte _cmdToAbort;

        #endregion

        #region Constructors
        /// <summary>
        /// NOT SUPPORTED - The System will abort the last command issued after recovering from the interrupt.
        /// </summary>
        /// <param name="cmdToAbort">The NUMBER of the command you want to abort (nonzero). A value of 0 will use the last command issued.</param>
        public Cmd_AbortCommand( bool encrypted, byte cmdToAbort )
            : base( encrypted, (byte)CommandNumbers.AbortCommand )
        {
            _cmdToAbort = cmdToAbort;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Starting with the command number and ending with 0x00 for easier comparison during response parsing.
        /// </summary>
        public override byte[] CommandPacket
        {
            get
            {
                byte[] cp = base.CommandPacket;
                cp[ 1 ] = _cmdToAbort;
                return cp;
            }
        }

        private byte _cmdAborted = 0x00;
        public byte CmdAborted { get { return _cmdAborted; } }

        private bool _respSuccess = false;
        public bool RespSuccess { get { return _respSuccess; } }

        protected override bool LoadDataFromResponse( byte[] response )
        {
            _cmdAborted = response[ 1 ];

            if( response[ 2 ] == 0 )
                _respSuccess = true;
            else
                _respSuccess = false;

            return true;
        }
        #endregion
    }
}
