/*
 * Declares an empty attribute class with no members.
 */
using System;

namespace Welnovel.Services
{
    internal class HttpPostAttribute : Attribute
    {
    }
}
