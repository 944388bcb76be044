/*
 * Holds a session's id, label and colour, and converts them to and from a compact byte layout for
 * transfer. The constructor fills in defaults for missing values. ToBytes writes a length-prefixed
 * id, a length-prefixed label and three colour bytes in that order. FromBytes reads the same order
 * back and builds its result through the same constructor, so defaults are applied again on the
 * way in. Both conversions log any exception and return null instead of throwing, so callers must
 * check for null.
 */
using System;
using System.Windows.Media;
using VisuPress.DataTransfer;
using VisuPress.Logging;

namespace FtdiCommunication
{
    public class SessionInfoCommunicationContainer
    {
        private string sessionId = "";
        private string sessionLabel = "";
        /// <summary>
        /// Transparent never survives construction, because the constructor turns both a null and a
        /// Transparent colour into opaque black.
        /// </summary>
        private Color sessionColor = Colors.Transparent;

        public SessionInfoCommunicationContainer(string sessionId, string sessionLabel = null, Color? sessionColor = null)
        {
            // A null or empty id becomes the all-zero Guid text, so after this constructor
            // SessionId is never null or empty.
            if (sessionId == null || sessionId == "")
                this.SessionId = Guid.Empty.ToString();
            else
                this.SessionId = sessionId;

            if (sessionLabel == null)
                this.SessionLabel = "";
            else
                this.SessionLabel = sessionLabel;
            
            // Only Transparent counts as unset; any other colour is stored unchanged.
            if (sessionColor == null || sessionColor == Colors.Transparent)
                this.SessionColor = Color.FromRgb(0, 0, 0);
            else
                this.SessionColor = (Color)sessionColor;
        }

        /// <summary>
        /// The strings are shared as they are. The colour is rebuilt with Color.FromRgb, which sets
        /// alpha to 255, so a semi-transparent source becomes opaque in the copy. A null argument
        /// throws here, since nothing catches it.
        /// </summary>
        public SessionInfoCommunicationContainer(SessionInfoCommunicationContainer other)
        {
            this.SessionId = other.SessionId;
            this.SessionLabel = other.SessionLabel;
            this.SessionColor = Color.FromRgb(other.SessionColor.R, other.SessionColor.G, other.SessionColor.B);
        }

        /// <summary>
        /// Layout in order: id length prefix, id bytes, label length prefix, label bytes, then R,
        /// G, B. A null input or any conversion failure ends in the catch and yields null.
        /// </summary>
        public static byte[] ToBytes(SessionInfoCommunicationContainer input, Endianess endianess = Endianess.LittleEndian)
        {
            byte[] retVal = null;
            try
            {
                // session id conversion ...
                byte[] arr4SessionId = TransferData.StringToByteArray(input.SessionId, endianess);
                // For example, 300 encoded bytes would cast to (byte)44, and FromBytes would then
                // split the fields at the wrong places; so the whole conversion is refused
                // instead.
                if (arr4SessionId.Length > 255) // Integer Overflow beim Kast auf byte, deshalb max länge abfragen
                    return null;
                byte[] arr4SessionIdLength = TransferData.ConvertToBytesFrom((byte)arr4SessionId.Length, endianess);

                // session label conversion ...
                byte[] arr4SessionLabel = TransferData.StringToByteArray(input.SessionLabel, endianess);
                if (arr4SessionLabel.Length > 255) // Integer Overflow beim Kast auf byte, deshalb max länge abfragen
                    return null;
                byte[] arr4SessionLabelLength = TransferData.ConvertToBytesFrom((byte)arr4SessionLabel.Length, endianess);

                // color conversion ...
                byte[] arr4SessionColor = new byte[3] { input.SessionColor.R, input.SessionColor.G, input.SessionColor.B };
                // Big-endian output on a little-endian machine stores the colour as B, G, R.
                // FromBytes reverses it under the same condition, so both sides must pass the same
                // endianess.
                if (endianess == Endianess.BigEndian && BitConverter.IsLittleEndian)
                    Array.Reverse(arr4SessionColor);

                int byteIndex = 0;
                // If each prefix is one byte, an id encoded to 36 bytes with an empty label gives
                // 1 + 36 + 1 + 0 + 3 = 41 bytes.
                retVal = new byte[arr4SessionIdLength.Length + arr4SessionId.Length + arr4SessionLabelLength.Length + arr4SessionLabel.Length + arr4SessionColor.Length];
                Buffer.BlockCopy(arr4SessionIdLength, 0, retVal, byteIndex, arr4SessionIdLength.Length);
                byteIndex += arr4SessionIdLength.Length;
                Buffer.BlockCopy(arr4SessionId, 0, retVal, byteIndex, arr4SessionId.Length);
                byteIndex += arr4SessionId.Length;
                Buffer.BlockCopy(arr4SessionLabelLength, 0, retVal, byteIndex, arr4SessionLabelLength.Length);
                byteIndex += arr4SessionLabelLength.Length;
                Buffer.BlockCopy(arr4SessionLabel, 0, retVal, byteIndex, arr4SessionLabel.Length);
                byteIndex += arr4SessionLabel.Length;
                Buffer.BlockCopy(arr4SessionColor, 0, retVal, byteIndex, arr4SessionColor.Length);
                byteIndex += arr4SessionColor.Length;
            }
            catch (Exception ex)
            {
                Logger.LogException("ToBytes(): Fails unexpected!", ex);
                return null;
            }
            return retVal;
        }

        /// <summary>
        /// Walks arrBytes with byteIndex in the order ToBytes wrote it. Each length prefix is read
        /// as one byte and moves the cursor by one, so the prefix ToBytes writes must be one byte
        /// wide. If the buffer is shorter than a declared length, Buffer.BlockCopy throws; this is
        /// logged and returns null. Bytes after the three colour bytes are ignored.
        /// </summary>
        public static SessionInfoCommunicationContainer FromBytes(byte[] arrBytes, Endianess endianess = Endianess.LittleEndian)
        {
            SessionInfoCommunicationContainer retVal = null;
            try
            {
                int byteIndex = 0;
                string sessionId = "";
                string sessionLable = "";

                // session id conversion ...
                byte sessionIdLength = TransferData.ConvertBytesTo<byte>(arrBytes, byteIndex, endianess);
                byteIndex++;
                byte[] arrSessionId = new byte[sessionIdLength];
                Buffer.BlockCopy(arrBytes, byteIndex, arrSessionId, 0, arrSessionId.Length);
                byteIndex += arrSessionId.Length;
                sessionId = TransferData.ByteArrayToString(arrSessionId, false, endianess);

                // session label conversion ...
                byte sessionLabelLength = TransferData.ConvertBytesTo<byte>(arrBytes, byteIndex, endianess);
                byteIndex++;
                byte[] arrSessionLabel = new byte[sessionLabelLength];
                Buffer.BlockCopy(arrBytes, byteIndex, arrSessionLabel, 0, arrSessionLabel.Length);
                byteIndex += arrSessionLabel.Length;
                sessionLable = TransferData.ByteArrayToString(arrSessionLabel, false, endianess);

                // color conversion ...
                byte[] arrSessionColor = new byte[3];
                // The colour always takes exactly three bytes, directly after the label.
                Buffer.BlockCopy(arrBytes, byteIndex, arrSessionColor, 0, 3);
                if (endianess == Endianess.BigEndian && BitConverter.IsLittleEndian)
                    Array.Reverse(arrSessionColor);
                Color sessionColor = Color.FromRgb(arrSessionColor[0], arrSessionColor[1], arrSessionColor[2]);

                // Going through the constructor applies the defaults again, so an empty decoded id
                // becomes the all-zero Guid text. The FromRgb colour is opaque, so it can never
                // equal Transparent.
                retVal = new SessionInfoCommunicationContainer(sessionId, sessionLable, sessionColor);

            }
            catch (Exception ex)
            {
                Logger.LogException("FromBytes(): Fails unexpected!", ex);
                return null;
            }
            return retVal;
        }

        /// <summary>
        /// The setters are protected, so outside code only reads values fixed by the constructors
        /// or by subclasses.
        /// </summary>
        public string SessionId
        {
            get { return this.sessionId; }
            protected set { this.sessionId = value; }
        }
        public string SessionLabel
        {
            get { return this.sessionLabel; }
            protected set { this.sessionLabel = value; }
        }
        public Color SessionColor
        {
            get { return this.sessionColor; }
            protected set { this.sessionColor = value; }
        }



    }
}
