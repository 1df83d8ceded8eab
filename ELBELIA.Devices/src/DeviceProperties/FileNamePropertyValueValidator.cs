namespace ELBELIA.Devices.DeviceProperties
{
    using System;
    using System.Collections.Immutable;
    using DorneBex.Core.IO;
    using ELBELIA.Devices.Properties;

    /// <summary>
    /// Defines a property value validator that can be used for file names.
    /// </summary>
    /// <seealso cref="DevicePropertyValueValidator" />
    public class FileNamePropertyValueValidator : DevicePropertyValueValidator
    {
        /// <summary>
        /// The maximum length (in characters) for a file name.
        /// </summary>
        private const int MaxFileNameLength = 200;

        /// <summary>
        /// The minimum length (in characters) for a file name.
        /// </summary>
        private const int MinFileNameLength = 1;

        /// <summary>
        /// A coersion function to use;
        /// </summary>
        private readonly Func<object?, string>? _coerceFunc;

        /// <summary>
        /// An optional custom validator to use for validation.
        /// </summary>
        private readonly Func<string?, Tuple<bool, string>>? _validator;

        /// <summary>Initializes a new instance of the <see cref="FileNamePropertyValueValidator" /> class.</summary>
        /// <param name="validator">The validator function.</param>
        /// <param name="coerceFunc">The coerce function.</param>
        public FileNamePropertyValueValidator(
            Func<string?, Tuple<bool, string>>? validator = null,
            Func<object?, string>? coerceFunc = null)
            : base(typeof(string))
        {
            this._validator = validator;
            this._coerceFunc = coerceFunc;
        }

        /// <summary>Gets or sets the maximum length.</summary>
        /// <value>The maximum length.</value>
        public int? MaxLength
        {
            get;
            set;
        } = MaxFileNameLength;

        /// <summary>Gets or sets the minimum lenth.</summary>
        /// <value>The minimum lenth.</value>
        public int? MinLength
        {
            get;
            set;
        } = MinFileNameLength;

        /// <summary>
        /// Coerces the specified value to what it is expected to be.
        /// </summary>
        /// <param name="value">The value to coerce.</param>
        /// <returns> An object representing the coerced value. </returns>
        public override object Coerce(object? value)
        {
            if (this._coerceFunc is not null)
            {
                return this._coerceFunc.Invoke(value);
            }

            throw new NotSupportedException("No coersion function found");
        }

        /// <summary>Ensures the specified value is within range and valid characters are used. If the
        /// value does not meet requirements specified by properties of this class then
        /// a <see cref="PropertyValueValidationException" /> is thrown.</summary>
        /// <param name="value">The value being validated.</param>
        /// <exception cref="PropertyValueValidationException">
        /// The value contains an invalid character
        /// or
        /// This field is required.
        /// or
        /// The value must contain a minimum of {0}
        /// characters.
        /// or
        /// The value must contain no more than {0}
        /// characters.
        /// or
        /// The custom validator rejected the value.
        /// </exception>
        protected override void ValidateValue(object? value)
        {
            var stringValue = Convert.ToString(value);
            // The character check runs first, so a name with invalid characters reports that error
            // even when its length is also wrong. The invalid parts are returned but not used in
            // the message.
            bool valid = FilePath.ValidateFilename(stringValue, out ImmutableArray<string> invalidPaths);
            if (!valid)
            {
                throw new PropertyValueValidationException(Resource.ContainsAnInvalidCharacter);
            }

            if (this.MinLength.HasValue)
            {
                // The null-forgiving operator assumes FilePath.ValidateFilename has already
                // rejected a null string. If MinLength is set to null, the empty-field check is
                // skipped entirely.
                if (stringValue!.Length < this.MinLength.Value)
                {
                    // An empty string gets the "required" message rather than a minimum-length
                    // message. With the default minimum of 1, this is the only way to fail this
                    // check.
                    if (stringValue.Length == 0)
                    {
                        throw new PropertyValueValidationException(Resource.FieldRequired);
                    }
                    else
                    {
                        throw new PropertyValueValidationException(string.Format(Resource.MustContainAMinimumOf_0_Characters, this.MinLength.Value));
                    }
                }
            }

            if (this.MaxLength.HasValue)
            {
                // The default allows up to 200 characters; a name of 201 characters fails.
                if (stringValue!.Length > this.MaxLength.Value)
                {
                    throw new PropertyValueValidationException(string.Format(Resource.MustContainNoMoreThan_0_Characters, this.MaxLength.Value));
                }
            }

            // custom validator?
            if (this._validator is not null)
            {
                // The custom validator sees only values that passed every built-in check. Item2
                // supplies the message when Item1 is false.
                var valResult = this._validator(stringValue);
                if (!valResult.Item1)
                {
                    throw new PropertyValueValidationException(valResult.Item2);
                }
            }
        }
    }
}
