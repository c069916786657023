/*
 * Mutable holder for login details; after the empty constructor, strings are null, UserId is
 * Guid.Empty, RememberMe is false, and Company and Branch are 0.
 */
using System;
namespace teltaRia.Core.Data
{
    public class LoginParams
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string RestUrl { get; set; }
        public string DeviceId { get; set; }
        public Guid UserId { get; set; }
        public bool RememberMe { get; set; }
        public int Company { get; set; }
        public int Branch { get; set; }

        public LoginParams()
        {
        }
    }
}
