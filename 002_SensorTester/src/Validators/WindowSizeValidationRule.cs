using System.Globalization;
using System.Windows.Controls;

namespace SensorTester.Validators
{
    /// <summary>
    ///     A <see cref="ValidationRule" /> for the window size.
    /// </summary>
    public class WindowSizeValidationRule : ValidationRule
    {
        /// <summary>
        ///     The <see cref="Validate" /> method overrides the base class <see cref="ValidationRule" />
        ///     to provide validation after a property-target <see cref="System.Windows.Data.Binding" />
        ///     updates its source. Every group is accepted as valid.
        /// </summary>
        /// <param name="value">
        ///     The group of data provided to a <see cref="System.Windows.Data.BindingGroup" /> to validate
        ///     before updating the source property of the bindings in the group. This is a collection of
        ///     <see cref="System.Windows.Data.BindingExpression" /> objects and possibly objects that were added with the
        ///     <see cref="M:System.Windows.Data.BindingGroup.AddTestRule(System.Windows.Controls.ValidationRule)" />
        ///     method and are of the <see cref="ValidationRule" /> type.
        /// </param>
        /// <param name="cultureInfo">
        ///     The culture to use in this rule.
        /// </param>
        /// <returns>
        ///     A <see cref="ValidationResult" /> object.
        /// </returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // The cast throws InvalidCastException unless the rule is applied to a binding group;
            // a null value passes the cast.
            _ = (System.Windows.Data.BindingGroup) value;

            // No width or height is inspected here, so this rule never blocks the source update.
            return ValidationResult.ValidResult;
        }
    }
}
