using System;
using System.ComponentModel;
using Licensing;

namespace Example
{
    // A product's component: its constructor asks LicenseManager for a licence, as a licensed control does.
    [LicenseProvider(typeof(LicenseHelper))]
    internal class Gauge
    {
        internal Gauge()
        {
            // Validate throws LicenseException when no licence is granted, so a refused licence
            // stops construction itself.
            LicenseManager.Validate(typeof(Gauge), this);
        }
    }

    internal static class Program
    {
        private static void Main()
        {
            LicenseHelper.ProductCode = "EXAMPLE-GAUGE";
            try
            {
                // A refusal lands in the catch below, so the program still prints the status and
                // machine code.
                new Gauge();
                Console.WriteLine("Gauge is licensed.");
            }
            catch (LicenseException e)
            {
                Console.WriteLine(e.Message);
            }
            Console.WriteLine("Status: " + new LicenseHelper().GetStatus());
            // With all six flags set, every selectable fact joins the machine code.
            Console.WriteLine("Machine code: " + LicenseHelper.BuildLicenseString(true, true, true, true, true, true));
        }
    }
}
