using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;

namespace teltaRia.Core.Objects
{
    // exchange and gold rates of the Harem Altin web service (its address is the setting TELTARIA_RATES_URL);
    // null when it is not set or cannot be reached
    public class HaremAltinServis
    {
        public static readonly string ServiceUrl = Environment.GetEnvironmentVariable("TELTARIA_RATES_URL");

        public class Rate
        {
            public string alis { get; set; }
            public string satis { get; set; }
        }

        public class Rates
        {
            public Rate ALTIN { get; set; }
            public Rate USDTRY { get; set; }
            public Rate EURTRY { get; set; }
            public Rate GBPTRY { get; set; }
            public Rate CHFTRY { get; set; }
            public Rate JPYTRY { get; set; }
            public Rate CADTRY { get; set; }
            public Rate AUDTRY { get; set; }
            public Rate DKKTRY { get; set; }
            public Rate NOKTRY { get; set; }
            public Rate SEKTRY { get; set; }
        }

        public Rates data { get; set; }

        public static HaremAltinServis GetData()
        {
            if (string.IsNullOrEmpty(ServiceUrl))
            {
                return null;
            }
            try
            {
                using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) })
                {
                    var content = new FormUrlEncodedContent(new Dictionary<string, string> { { "dil_kodu", "tr" } });
                    var response = client.PostAsync(ServiceUrl, content).Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    var result = JsonConvert.DeserializeObject<HaremAltinServis>(response.Content.ReadAsStringAsync().Result);
                    return result?.data == null ? null : result;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
