/*
 * Carries one error through the troubleshooters. BaseException and Exceptions are computed once
 * from TopLevelException when the record is built. ErrorMessage reads BaseException on each
 * access.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Windows.Forms;
using WelraVex.Extensions;

namespace WelraVex.Troubleshooting
{
    internal record State(ErrorContext Context, IWin32Window ParentWindow, Exception TopLevelException, AdditionalInformation Info = null, bool Retriable = true)
    {

        public Exception BaseException { get; } = TopLevelException.GetInnermostException();

        public IEnumerable<Exception> Exceptions { get; } = TopLevelException.GetAllExceptions();

        public string ErrorMessage => BaseException.Message;
    }
}
