/*
 * Exception hierarchy for backup errors. BackupException is the root, UnusableTibException derives
 * from it, and AcronisFailureException and NoLogException both derive from UnusableTibException,
 * so catching UnusableTibException also catches both. Each class has only a parameterless
 * constructor and a message constructor.
 */
using System;

namespace BudrLib
{
    public class BackupException : Exception
    {
        public BackupException()
        {
        }

        public BackupException(string message)
            : base(message)
        {
        }
    }

    public class UnusableTibException : BackupException
    {
        public UnusableTibException()
        {
        }

        public UnusableTibException(string message)
            : base(message)
        {
        }
    }

    public class AcronisFailureException : UnusableTibException
    {
        public AcronisFailureException()
        {
        }

        public AcronisFailureException(string message)
            : base(message)
        {
        }
    }

    public class NoLogException : UnusableTibException
    {
        public NoLogException()
        {
        }

        public NoLogException(string message)
            : base(message)
        {
        }
    }
}
