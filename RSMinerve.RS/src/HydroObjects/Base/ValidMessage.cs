/*
 * Holds a categorised validation message and writes or reads it as four text lines: a type tag, a
 * format version, the category name and the message text.
 */
using System;
using System.IO;
using System.ComponentModel;
using RSMinerve.Base.Converters;

namespace RSMinerve.RS.HydroObjects.Base
{
    public class ValidMessage
    {
        #region Nested type: *

        [TypeConverter(typeof(EnumDescriptionConverter))]
        public enum MessageCategoryEnum
        {
            [Description("Note")]
            Note = 0,

            [Description("Warning")]
            Warning = 1,
           
            /// <summary>
            /// Fatal's description reads "Error", so the displayed text differs from the enum
            /// member name.
            /// </summary>
            [Description("Error")]
            Fatal = 2,

            [Description("Valid")]
            Valid = 3

        }

        #endregion

        private MessageCategoryEnum category;

        public MessageCategoryEnum Category
        {
            get
            {
                return category;
            }
            set
            {
                this.category = value;
            }
        }

        public string Message { get; set; }

        public void Write(StreamWriter sw)
        {
            if (sw == null) { throw new ArgumentNullException("sw"); }

            sw.WriteLine("ValidMessage");
            sw.WriteLine("4.001");

            // Writes the member name, such as "Fatal", not its description, and Read parses this
            // name back.
            sw.WriteLine(category.ToString());
            sw.WriteLine(this.Message);
        }

        public void Read(StreamReader sr)
        {
            if (sr == null) { throw new ArgumentNullException("sr"); }

            // Read skips the tag and version lines without checking them, so the stream must
            // already be positioned at a record written by Write.
            sr.ReadLine();
            sr.ReadLine();

            // An unparsable or missing line leaves category at its default, Note, because TryParse
            // sets it to zero on failure.
            Enum.TryParse<MessageCategoryEnum>(sr.ReadLine(), true, out this.category);
            this.Message = sr.ReadLine();
        }
    }
}
