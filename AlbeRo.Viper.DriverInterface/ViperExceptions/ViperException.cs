using System;

namespace ViperExceptions
{
    /// <summary>
    /// An error with a code from an enum that carries an ErrorCodeDeclaration attribute, which
    /// names the facility the code belongs to.
    /// </summary>
    public class ViperException : Exception
    {
        public enum Facilities
        {
            Unknown,
            FPGA
        }

        public Enum ErrorCode { get; }

        public Facilities Facility { get; }

        public ViperException(Enum errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
            var declaration = (ErrorCodeDeclarationAttribute)Attribute.GetCustomAttribute(errorCode.GetType(), typeof(ErrorCodeDeclarationAttribute));
            Facility = declaration?.FacilityType ?? Facilities.Unknown;
        }
    }

    [AttributeUsage(AttributeTargets.Enum)]
    public class ErrorCodeDeclarationAttribute : Attribute
    {
        public ViperException.Facilities FacilityType { get; set; }
    }
}
