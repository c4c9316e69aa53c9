using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RSMinerve.RS.HydroObjects.Base
{
    /// <summary>
    /// Represent the validity of a hydrological element
    /// </summary>
    public class ModelValidity : Validity
    {
        /// <summary>
        /// Creates a new model validity status
        /// </summary>
        public ModelValidity()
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

        /// <summary>
        /// The layout must match Write. Four header lines (two tags, each followed by a version)
        /// are skipped without being checked, and then the message count is read.
        /// </summary>
        internal void Read(StreamReader sr)
        {
            // Existing messages are dropped, so reading replaces the list rather than appending to
            // it.
            Messages.Clear();
            sr.ReadLine();
            sr.ReadLine();
            sr.ReadLine();
            sr.ReadLine();
            // The count must be an integer line, or Convert throws. A count of 0 or less leaves
            // the list empty.
            var count = Convert.ToInt32(sr.ReadLine());
            for (var i = 0; i <= count - 1; i++)
            {
                ValidMessage message = new ValidMessage();
                message.Read(sr);
                Messages.Add(message);
            }
        }

        internal void Write(StreamWriter sw)
        {
            sw.WriteLine("validity");
            sw.WriteLine("4.001");
            sw.WriteLine("ValidMessages");
            sw.WriteLine("4.001");
            // The count is written before the messages so that Read knows how many ValidMessage
            // blocks follow.
            sw.WriteLine(Messages.Count());

            foreach (var message in Messages)
            {
                message.Write(sw);
            }
        }
    }
}
