/*
 * Prints the licence state that a new Licensing reports and, given an email and activation id (and
 * optionally proxy credentials), asks it to create a licence, printing the refusal reason when
 * that fails.
 */
using System;
using GalneLor;

namespace LicenseExample
{
    class Program
    {
        // usage: LicenseExample.exe [<email> <activationId> [<proxyUsername> <proxyPassword>]]
        static void Main(string[] args)
        {
            Licensing licensing = new Licensing();
            Console.WriteLine("IsValid: {0}, IsTrial: {1}, TrialDaysLeft: {2}, ExpiredTrial: {3}, ProgramId: {4}",
                licensing.IsValid, licensing.IsTrial, licensing.TrialDaysLeft, licensing.ExpiredTrial, licensing.ProgramId);
            if (args.Length < 2)
                return;

            // Proxy credentials are passed only when both are given, so exactly three arguments
            // drop the third and use the two-argument overload.
            bool activated = args.Length >= 4
                ? licensing.CreateLicense(args[0], args[1], args[2], args[3])
                : licensing.CreateLicense(args[0], args[1]);
            Console.WriteLine(activated ? "Activated." : "Activation refused: " + licensing.ActivationError);
        }
    }
}
