using System;
using GardaTia;
using Stubs;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
