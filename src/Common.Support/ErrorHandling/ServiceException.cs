/*
 * Signals a failed service call and carries only a message.
 */
using System;

namespace Common.Support.ErrorHandling
{
    public class ServiceException : Exception
    {
        public ServiceException(string message) : base(message)
        {
        }
    }
}
