using System;

namespace Zalretec.Bootloader.Model
{
    /// <summary>
    /// Représente une erreur survenue lors d'une opération du chargeur d'amorçage.
    /// </summary>
    public class BootException : Exception
    {
        #region Constructeurs

        /// <summary>
        /// Initialise une nouvelle instance de BootException avec le code d'erreur inconnu.
        /// </summary>
        public BootException() : this(ErrorCode.UnknownError, string.Empty, null)
        {
        }


        /// <summary>
        /// Initialise une nouvelle instance de BootException avec un code d'exception
        /// </summary>
        /// <param name="errorCode">L'erreur d'interconnexion</param>
        public BootException(ErrorCode errorCode) : this(errorCode, string.Empty, null)
        {
        }

        /// <summary>
        /// Initialise une nouvelle instance de BootException avec un message d'erreur personnalisé et un code
        /// d'exception
        /// </summary>
        /// <param name="errorCode">L'erreur de protocole</param>
        /// <param name="message">un message d'erreur personnalisé en lien avec l'exception</param>
        public BootException(ErrorCode errorCode, string message) : this(errorCode, message, null)
        {
        }

        /// <summary>
        /// Initialise une nouvelle instance de BootException avec un code d'exception et une exception interne
        /// qui a causé cette exception.
        /// </summary>
        /// <param name="errorCode">L'erreur de protocole</param>
        /// <param name="innerException">l'exception interne de nature quelconque</param>
        public BootException(ErrorCode errorCode, Exception innerException) : this(errorCode, string.Empty,
            innerException)
        {
        }

        /// <summary>
        /// Initialise une nouvelle instance de BootException avec un message d'erreur personnalisé.
        /// </summary>
        /// <param name="message">message d'erreur personnalisé en lien avec l'exception</param>
        public BootException(string message) : this(ErrorCode.UnknownError, message)
        {
        }

        /// <summary>
        /// Initialise une nouvelle instance de BootException avec un message d'erreur personnalisé et une
        /// exception interne qui a causé cette exception.
        /// </summary>
        /// <param name="message">message d'erreur personnalisé en lien avec l'exception</param>
        /// <param name="innerException">l'exception interne de nature quelconque</param>
        public BootException(string message, Exception innerException) : this(ErrorCode.UnknownError, message,
            innerException)
        {
        }

        /// <summary>
        /// Initialise une nouvelle instance de BootException avec un message d'erreur personnalisé, un code
        /// d'exception et une exception interne qui a causé cette erreur
        /// </summary>
        /// <param name="message">message d'erreur personnalisé en lien avec l'exception</param>
        /// <param name="innerException">l'exception interne de nature quelconque</param>
        /// <param name="errorCode">L'erreur d'interconnexion</param>
        public BootException(ErrorCode errorCode, string message, Exception innerException) : base(message,
            innerException)
        {
            // Every other constructor chains to this one, so this is the only place ErrorCode gets
            // its value; being get-only, it cannot change after construction. Overloads that take
            // no code pass ErrorCode.UnknownError, so each instance carries a code even when the
            // caller supplies only a message or nothing. The message and inner exception go
            // straight to the base Exception, so Message and InnerException behave as for any
            // other exception.
            this.ErrorCode = errorCode;
        }

        #endregion

        #region Propriétés

        /// <summary>
        /// Contient le code d'erreur d'interconnexion associé à l'exception.
        /// </summary>
        public ErrorCode ErrorCode { get; }

        #endregion
    }
}
