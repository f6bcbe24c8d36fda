/*
 * On load, the form lists local Windows accounts through WMI. It warns when the only account is
 * Administrator, closes when none are found, and otherwise points its embedded WebView2 at the
 * sign-in page under Form1.websiteRoot. GetLocalUserAccounts queries Win32_UserAccount for local
 * accounts and leaves out Guest, WDAGUtilityAccount and DefaultAccount.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Management;
using System.Security.Principal;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;


namespace MilaTra
{
    public partial class AssignUsers : Form
    {
        public AssignUsers()
        {
            InitializeComponent();
        }

    

        private void AssignUsers_Load(object sender, EventArgs e)
        {
            var accounts = GetLocalUserAccounts();

            // The Administrator check runs before the empty check, so with a single account named
            // Administrator the form warns but still goes on to the sign-in page.
            if (accounts.Count == 1 && accounts.First() == "Administrator")
            {
                MessageBox.Show("You should have an user account other than Admin on this computer. The current user can do anything on this computer. ");
            }

            if (accounts.Count == 0)
            {
                MessageBox.Show("No user accounts found on this computer. Please create an account that isnt an Admin account");
                Close();
                return;
            }

            // GetLocalUserAccounts is called again here, so the names shown come from a fresh WMI
            // query rather than from accounts.
            MessageBox.Show("AssignUsers_Load : " + String.Join(",", GetLocalUserAccounts()));


            // Load window from web - we cant embed security/identity stuff here
            webViewApp.Source = new Uri($"{Form1.websiteRoot}/Signin");

        }


        public static List<string> GetLocalUserAccounts()
        {
            var list = new List<string>();

            var selectQuery = new SelectQuery("SELECT Name FROM Win32_UserAccount WHERE LocalAccount=TRUE");
            using (var managementObjectSearcher = new ManagementObjectSearcher(selectQuery))
            using (var results = managementObjectSearcher.Get())
            foreach (ManagementObject userAccount in results)
            using (userAccount)
            {
                // Guest is matched exactly while the other two names are matched as substrings, so
                // any account whose name merely contains them is also left out.
                if (userAccount["Name"].ToString() != "Guest" && !userAccount["Name"].ToString().Contains("WDAGUtilityAccount") && !userAccount["Name"].ToString().Contains("DefaultAccount"))
                {
                    list.Add(userAccount["Name"].ToString());
                }
            }
            return list;
        }



    }
}
