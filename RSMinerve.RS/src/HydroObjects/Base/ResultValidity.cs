using System.Collections.Generic;
using System.Linq;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// Represent the validity of a hydrological element
    /// </summary>
    public class ResultValidity : Validity
    {
        /// <summary>
        /// Creates a new result validity status
        /// </summary>
        public ResultValidity()
        {
        }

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
