/*
 * Sends "$JK", optionally with extra text, with a three-second timeout. The first three reply
 * fields are stored as the expiration-date code, the activations-and-subscriptions code and the
 * downgrade code. Each parsed field is also appended to a buffer so ResponseString can reproduce
 * the reply. GetFeatureSubscriptions derives feature flags from the tail of the expiration-date
 * code, and a caller-supplied fixedResponse replaces the reply the base class expects.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Hemisphere
{
    public class JkCommand : HemisphereAsciiCommand
    {
        public const string ID = "JK";
        private readonly StringBuilder _replyBuilder = new();

        public JkCommand(ILogger<JkCommand> logger, string? fixedResponse = null)
            : base(ID, $"${ID}\r\n", logger)
        {
            Timeout = TimeSpan.FromSeconds(3);

            if (fixedResponse != null)
            {
                FixedResponse = fixedResponse;
            }
        }

        public JkCommand(ILogger<JkCommand> logger, string additionalInfo, string fixedResponse = null)
            : base(ID + additionalInfo, $"${ID}{additionalInfo}\r\n", logger)
        {
            Timeout = TimeSpan.FromSeconds(3);

            if (fixedResponse != null)
            {
                FixedResponse = fixedResponse;
            }
        }

        public string? ActivationsAndSubscriptionsCode { get; private set; }

        public string? DowngradeCode { get; private set; }

        /// <summary>
        /// Each field is stored with a trailing comma, so the last character is cut: fields "A" and
        /// "B" give "A,B," and then "$&gt;JK,A,B"; with no fields the result is "$&gt;JK,".
        /// </summary>
        public override string ResponseString => $"$>JK,{(_replyBuilder.Length > 0 ? _replyBuilder.ToString(0, _replyBuilder.Length - 1) : string.Empty)}";

        public DateTime SubscriptionsExpirationDate
        {
            get
            {
                // The code is parsed with the current culture; on failure the result is
                // DateTime.MinValue.
                DateTime.TryParse(SubscriptionsExpirationDateCode, out var result);
                return result;
            }
        }

        public string? SubscriptionsExpirationDateCode { get; private set; }

        public SubscriptionFeatures GetFeatureSubscriptions()
        {
            // A missing code, or one shorter than eight characters, yields None.
            if (SubscriptionsExpirationDateCode == null || SubscriptionsExpirationDateCode.Length < 8)
            {
                return SubscriptionFeatures.None;
            }

            // The last two characters are read as a decimal number and cast straight to the flags,
            // so a code ending in "03" gives the value 3; non-digits yield None.
            var substring = SubscriptionsExpirationDateCode.Substring(SubscriptionsExpirationDateCode.Length - 2, 2);
            if (int.TryParse(substring, out var result))
            {
                return (SubscriptionFeatures)result;
            }

            return SubscriptionFeatures.None;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex)
        {
            // Appended for every field, including ones the switch rejects.
            _replyBuilder.Append(fieldData);
            _replyBuilder.Append(",");

            switch (fieldIndex)
            {
                case 0:
                    SubscriptionsExpirationDateCode = fieldData;
                    return true;

                case 1:
                    ActivationsAndSubscriptionsCode = fieldData;
                    return true;

                case 2:
                    DowngradeCode = fieldData;
                    return true;
            }

            return false;
        }
    }
}
