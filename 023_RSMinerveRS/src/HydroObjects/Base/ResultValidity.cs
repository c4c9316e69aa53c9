using System.Collections.Generic;
using System.Linq;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// Represent the validity of a hydrological element
    /// </summary>
    public class ResultValidity
    {
        /// <summary>
        /// Creates a new result validity status
        /// </summary>
        public ResultValidity()
        {
            Messages = new List<ValidMessage>();
        }

        /// <summary>
        /// List of messages detailling the validity of a network element.
        /// </summary>
        public List<ValidMessage> Messages { get; private set; }

        /// <summary>
        /// True if one message is fatal
        /// </summary>
        public bool IsFatal => Messages.Any(message => message.Category == ValidMessage.MessageCategoryEnum.Fatal);

        /// <summary>
        /// True if one message is a warning
        /// </summary>
        public bool HasWarnings => Messages.Any(message => message.Category == ValidMessage.MessageCategoryEnum.Warning);
    }
}
