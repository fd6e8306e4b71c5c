using System;

namespace Welnovel.Services
{
    internal class HttpPostAttribute : Attribute
    {
    }
}
