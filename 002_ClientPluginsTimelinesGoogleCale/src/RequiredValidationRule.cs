/*
 * Is a WPF validation rule that turns any input into text and checks its length against a stored
 * threshold. A null input is treated as an empty string, so it takes the same path as an empty
 * text.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule: ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // This starting result is returned unchanged when the length check below does not
            // match.
            var result = new ValidationResult(isValid:  ArrayStore.GetInt(2)!=0, null);
            var input = value;
            if ( (value==null?0:1)==0)
            {
                input = string.Empty;
            }
            // If the text is no longer than the threshold, the result is replaced with one
            // carrying a looked-up message.
            if (input.ToString().Length <=  ArrayStore.GetInt(3))
            {
                result = new ValidationResult( ArrayStore.GetInt(3)!=0,  ResourceStrings.Lookup(21714));
            }
            return result;
        }
    }
}
