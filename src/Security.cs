/*
 * Reads a stored credential by target name through the CredentialManagement library and returns
 * either its password or its user name, loading the credential anew on each call.
 */
using System;
using System.Runtime.InteropServices;

using CredentialManagement;

namespace RPAUtils
{
    [ComVisible(true)]
    [ProgId("RPAUtils.Security")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("C8F06340-A2D7-47C1-BB69-0A5B11301572")]

    public class Security
    {
        public string GetPassword(string storagename)
        {
            var cred = new Credential { Target = storagename };
            // A failed load, such as no credential under that target, gives an empty string rather
            // than null.
            if (!cred.Load())
            {
                return "";
            }
            else
            { 
                return cred.Password;
            }
        }

        public string GetLogin(string storagename)
        {
            var cred = new Credential { Target = storagename };
            if (!cred.Load())
            {
                return "";
            }
            else
            {
                return cred.Username;
            }
        }
    }
}
