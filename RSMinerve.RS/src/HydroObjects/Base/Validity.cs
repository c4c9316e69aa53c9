namespace RSMinerve.RS.HydroObjects.Base
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Represents the validity of a hydraulic object or model with associated validation messages.
    /// </summary>
    public class Validity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Validity"/> class with an empty message list.
        /// </summary>
        public Validity()
        {
            this.Messages = new List<ValidMessage>();
        }

        /// <summary>
        /// Gets the list of validation messages associated with the validity.
        /// </summary>
        public List<ValidMessage> Messages { get; private set; }

        /// <summary>
        /// Gets the overall status of the validity based on the highest severity message.
        /// </summary>
        public ValidMessage.MessageCategoryEnum Status
        {
            // The highest severity wins: Fatal, then Warning, then Note. An empty list is Valid.
            get
            {
            if (this.Messages.Any(message => message.Category == ValidMessage.MessageCategoryEnum.Fatal))
                {
                    return ValidMessage.MessageCategoryEnum.Fatal;
                }

            if (this.Messages.Any(message => message.Category == ValidMessage.MessageCategoryEnum.Warning))
                {
                    return ValidMessage.MessageCategoryEnum.Warning;
                }

            if (this.Messages.Any(message => message.Category == ValidMessage.MessageCategoryEnum.Note))
                {
                    return ValidMessage.MessageCategoryEnum.Note;
                }

                return ValidMessage.MessageCategoryEnum.Valid;
            }
        }

        /// <summary>
        /// Gets a formatted string containing all validation messages grouped by category.
        /// </summary>
        public string Content
        {
            // Messages are grouped as Fatal, Warning, Note and sorted by text within each group,
            // one "Category<TAB>Message" line each. A blank line follows the fatal and warning
            // groups only when they have messages. An empty list gives an empty string.
            get
            {
                var fatalMessages = this.Messages.Where(m => m.Category == ValidMessage.MessageCategoryEnum.Fatal).OrderBy(m => m.Message).ToList();
                var warningMessages = this.Messages.Where(m => m.Category == ValidMessage.MessageCategoryEnum.Warning).OrderBy(m => m.Message).ToList();
                var noteMessages = this.Messages.Where(m => m.Category == ValidMessage.MessageCategoryEnum.Note).OrderBy(m => m.Message).ToList();

                StringBuilder sb = new StringBuilder();

                if (fatalMessages.Any())
                {
                    foreach (ValidMessage item in fatalMessages)
                    {
                        sb.AppendLine($"{item.Category}\t{item.Message}");
                    }

                    sb.AppendLine();
                }

                if (warningMessages.Any())
                {
                    foreach (ValidMessage item in warningMessages)
                    {
                        sb.AppendLine($"{item.Category}\t{item.Message}");
                    }

                    sb.AppendLine();
                }

                if (noteMessages.Any())
                {
                    foreach (ValidMessage item in noteMessages)
                    {
                        sb.AppendLine($"{item.Category}\t{item.Message}");
                    }
                }

                string str = sb.ToString();
                return str;
            }
        }

        /// <summary>
        /// Gets a value indicating whether there are any fatal validation messages.
        /// </summary>
        public bool IsFatal => this.Messages.Any(message => message.Category == ValidMessage.MessageCategoryEnum.Fatal);

        /// <summary>
        /// Gets a value indicating whether there are any warning validation messages.
        /// </summary>
        public bool HasWarnings => this.Messages.Any(message => message.Category == ValidMessage.MessageCategoryEnum.Warning);

        /// <summary>
        /// Gets a value indicating whether there are any note validation messages.
        /// </summary>
        public bool HasNotes => this.Messages.Any(message => message.Category == ValidMessage.MessageCategoryEnum.Note);

        internal void Read(StreamReader sr)
        {
            // Messages are replaced, not appended. Four header lines are skipped before the count.
            this.Messages.Clear();
            sr.ReadLine(); // Validity
            sr.ReadLine(); // Version
            sr.ReadLine(); // ValidMessages
            sr.ReadLine(); // Version

            // Convert.ToInt32 returns 0 for null at end of stream, so then no messages are read.
            // Non-numeric text throws FormatException.
            int mCount = Convert.ToInt32(sr.ReadLine());
            for (int i = 0; i <= mCount - 1; i++)
            {
                var m = new ValidMessage();
                m.Read(sr);
                this.Messages.Add(m);
            }
        }

        internal void Write(StreamWriter sw)
        {
            // The four header lines and the count must stay in step with Read, which skips four
            // lines and then reads the count.
            sw.WriteLine("validity");
            sw.WriteLine("4.001");

            sw.WriteLine("ValidMessages");
            sw.WriteLine("4.001");
            sw.WriteLine(this.Messages.Count);
            foreach (ValidMessage message in this.Messages)
            {
                message.Write(sw);
            }
        }
    }
}
