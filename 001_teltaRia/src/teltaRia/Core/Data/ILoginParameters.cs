/*
 * Contract for persisting login state: the portal list, saved login parameters, the user avatar
 * and per-company avatars as base64 strings, and alarm data lists for work orders and
 * appointments.
 */
using System.Collections.Generic;

namespace teltaRia.Core.Data
{
    public interface ILoginParameters
    {
        List<string> GetPortalList();
        bool UpdatePortalInfo(LoginParams loginParams);
        void SaveParameters(LoginParams loginParams);
        LoginParams LoadParameters();
        void SaveAvatar(string avatarBase64);
        string LoadAvatar();
        void SaveCompanyAvatar(int companyOID, string avatarBase64);
        string LoadCompanyAvatar(int companyOID);
        void SaveAlarmWorkOrderData(List<string> data);
        void SaveAlarmAppointmentData(List<string> data);
    }
}
