/*
 * Reads named parameters out of an OData action's parameter dictionary. A missing key or a value
 * of the wrong type becomes a BadRequestException with a resource message. Reference-type values
 * are also run through data-annotation validation.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNet.OData;
using UiPath.Core.Exceptions;
using UiPath.WebApi.Properties;

namespace UiPath.WebApi.Extensions
{
    public static class ODataActionParametersExtensions
    {
        public static T GetValue<T>(this ODataActionParameters parameters, string name)
            where T : struct
        {
            object value;
            if (!parameters.TryGetValue(name, out value))
            {
                throw new BadRequestException(string.Format(Resources.ParameterMissing, name));
            }

            try
            {
                // Unboxing needs the boxed value to be exactly T, so a boxed int will not become a
                // long. A null value also fails here, and both cases are reported as
                // ParameterInvalid.
                return (T)value;
            }
            catch
            {
                throw new BadRequestException(string.Format(Resources.ParameterInvalid, name));
            }
        }

        public static T GetReference<T>(this ODataActionParameters parameters, string name, bool throwIfNull = true)
            where T : class
        {
            object value;
            if (!parameters.TryGetValue(name, out value))
            {
                throw new BadRequestException(string.Format(Resources.ParameterMissing, name));
            }

            var t = value as T;
            // A key that is present but holds null or a non-T value lands here. With throwIfNull
            // false, null is returned without validation.
            if (t == null)
            {
                if(throwIfNull)
                    throw new BadRequestException(string.Format(Resources.ParameterInvalid, name));
                return t;
            }

            var context = new ValidationContext(t, serviceProvider: null, items: null);
            // Passing true validates every property attribute, not only Required. Failures surface
            // as ValidationException, not BadRequestException.
            Validator.ValidateObject(t, context, true);

            return t;
        }
    }
}
