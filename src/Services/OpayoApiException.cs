/*
 * Exception for payment API calls holding either HTTP error details or transport failure flags,
 * set after construction; ToShortText turns them into a one-line Ukrainian message.
 */
using System;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services
{
    public class OpayoApiException : Exception
    {
        public OpayoApiException(string message) : base(message) { }
        public OpayoApiException(string message, Exception inner) : base(message, inner) { }

        public int HttpStatus { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Property { get; set; }

        public bool IsTransport { get; set; }
        public bool IsTimeout { get; set; }

        public string RawBody { get; set; }

        public string ToShortText()
        {
            if (IsTransport)
                return IsTimeout ? "Опаё не відповів вчасно. Спробуйте ще раз." : $"Помилка з’єднання з Опаё: {InnerException?.Message ?? Message}";

            // Empty parts are skipped: status 400 with only Code "X" gives "...HTTP 400 [X]".
            var m = "Помилка Опаё: HTTP " + HttpStatus;
            if (!string.IsNullOrEmpty(Description)) m += $". {Description}";
            if (!string.IsNullOrEmpty(Code)) m += $" [{Code}]";
            if (!string.IsNullOrEmpty(Property)) m += $" (поле: {Property})";
            return m;
        }
    }
}
