/*
 * Reports whether a buffer is unusable: true when it is null or its length lies outside the
 * inclusive range minLength to maxLength.
 */
namespace FtdiCommunication
{
    public abstract partial class CommunicationBase
    {
        #region Data handling helper method

        private bool IsInputWrongFor(byte[] dataBuffer, ushort minLength, ushort maxLength)
        {
            if (dataBuffer == null) return true;
            int dataLen = dataBuffer.Length;
            if (dataLen < minLength || dataLen > maxLength) return true;
            return false;
        }

        #endregion
    }
}
