/*
 * Exception with a fixed Turkish message; the ERP login endpoint catches it, clears the form-menu
 * session and returns its message as a 409 problem.
 */
using System;

namespace Allevik.Platform.Server
{
    internal sealed class AutomaticUpdateAdmissionException : Exception
    {
        public AutomaticUpdateAdmissionException()
            : base("Güncelleme için kullanıcıların çıkışı bekleniyor. Kurulum tamamlandıktan sonra yeniden giriş yapınız.")
        {
        }
    }
}
