namespace ELBELIA.Devices
{
    using System.Linq;

    /// <summary>
    /// The default class for providing functions to detect the presence of an ELBELIA CAN port
    /// </summary>
    public class DefaultCanPortDetector : ICanPortDetector
    {
        /// <summary>
        /// Gets the required identifier if present, null otherwise
        /// </summary>
        public byte? RequiredNodeId => null;

        /// <summary>
        /// Gets the data frame to send to an MP CAN Converter ping the CAN port
        /// </summary>
        public CanFrame CanConverterPingPacket =>
            IsoCanFrame.Create(IsoCanFrame.PROP_A_PDU_FORMAT, 16, new byte[] { 8, this.CheckConnectionSequenceNumber });

        /// <summary>
        /// Gets a data frame to send to a CAN port to get a response
        /// </summary>
        public CanFrame BroadcastPingPacket
        {
            // Only the first frame is returned, so this ping must fit in one frame: command 9, the
            // check sequence number, sender 0, every receiver (0xFF) and no payload.
            get
            {
                // With null data the command id and sequence number are the whole message.
                CanData canData = new CanData(9, this.CheckConnectionSequenceNumber, 0, IsoCanFrame.BroadcastAllAddress, null);
                CanFrame[] packets = CanFrame.CreateDataFrames(canData);
                return packets.First();
            }
        }

        /// <summary>
        /// Gets a sequence number to send as data with the ping connection packets
        /// </summary>
        /// <value>
        /// The check connection sequence number.
        /// </value>
        public byte CheckConnectionSequenceNumber => 0;

        /// <summary>
        /// Checks that this device is what it should be by checking it's reponse to a
        ///   broadcast ping or an MP CAN converter module
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <returns></returns>
        public bool ValidatePingPacket(CanFrame frame)
        {
            // The null test comes first so that IsValid and IsCanOpen are never read on a null
            // frame. Any valid frame that is not CANopen counts as a reply, whichever of the two
            // pings it answers.
            return (frame != null && frame.IsValid && !frame.IsCanOpen);
        }
    }
}
