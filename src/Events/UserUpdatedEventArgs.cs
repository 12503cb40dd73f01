/*
 * Carries no data; handlers learn only that a user update happened.
 */
using System;

namespace Cyritor.Events
{
    public class UserUpdatedEventArgs : EventArgs
    {
    }
}
