// Stand-in for MultiCaseServices, the host's service that hands out the licence deactivation key.
// It holds no key: the key it gives is empty.
namespace MultiCaseServices
{
    public class MultiCaseServicesUtilities
    {
        private static readonly MultiCaseServicesUtilities Instance = new MultiCaseServicesUtilities();

        private MultiCaseServicesUtilities()
        {
        }

        public static MultiCaseServicesUtilities GetInstance()
        {
            return Instance;
        }

        public string GetLicenseDeactivationKey()
        {
            return string.Empty;
        }
    }
}
