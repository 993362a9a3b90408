/*
 * Turns one timestamped sample of connector and site readings into a JObject that has keys only
 * for the values that are present.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class loadProfile
    {
        public DateTime time;
        public float?[] connectors;
        public float? building;
        public float? solar;
        public float? wind;
        public float? cluster;

        public JObject ToJObject(bool showCluster)
        {
            var jsonObject = new JObject();
            jsonObject.Add("time", time);

            // connectors must be non-null. Keys are numbered from 1 by array position: connectors
            // {5, null, 7} yields connector1 = 5 and connector3 = 7, with no connector2.
            for (int i = 0; i < connectors.Length; i++)
            {
                if (connectors[i].HasValue)
                    jsonObject.Add($"connector{i + 1}", connectors[i]);
            }

            // Building, cluster, solar and wind are added only when showCluster is true, and even
            // then each is added only if it has a value.
            if (showCluster)
            {
                if (building.HasValue)
                    jsonObject.Add("building", building);
                if (cluster.HasValue)
                    jsonObject.Add("cluster", cluster);
                if (solar.HasValue)
                    jsonObject.Add("solar", solar);
                if (wind.HasValue)
                    jsonObject.Add("wind", wind);
            }

            return jsonObject;
        }
    }
}
