namespace Zalmetix.RTP.Native
{
    using System;
    using System.Collections.Generic;

#if PUBLICBUILD
    public
#endif
    class SettingsCoder
    {
        public static SortedDictionary<string, string> settings2map(byte[] data)
        {
            string key = null;
            string app = String.Empty;
            string set = String.Empty;

            SortedDictionary<string, string> sd = new SortedDictionary<string, string>();
            BerTlv bv = new BerTlv();

            bv.Decode(data, 0, data.Length);

            List<TlvTag> tags = bv.getTags;
            foreach (TlvTag tag in tags)
            {
                if (tag.Tag[0] == 0xEA)
                {
                    app = String.Empty;
                    List<TlvTag> apps = tag.Children.getTags;
                    foreach (TlvTag zz in apps)
                    {
                        if (zz.Tag[0] == 0xEB)
                        {
                            set = String.Empty;
                            List<TlvTag> sets = zz.Children.getTags;
                            foreach (TlvTag tt in sets)
                            {
                                if (tt.Tag[0] == 0xEC)
                                {
                                    List<TlvTag> vars = tt.Children.getTags;
                                    foreach (TlvTag g in vars)
                                    {
                                        if (g.Tag[0] == 0xDC)
                                        {
                                            key = String.Format("{0}.{1}.{2}", app, set, System.Text.Encoding.ASCII.GetString(g.Value));
                                        }
                                        else if (g.Tag[0] == 0xDD)
                                        {
                                            if (key != null)
                                            {
                                                sd.Add(key, System.Text.Encoding.ASCII.GetString(g.Value));
                                            }
                                        }
                                    }
                                }
                                else if (tt.Tag[0] == 0xDB)
                                {
                                    set = System.Text.Encoding.ASCII.GetString(tt.Value);
                                }
                            }
                        }
                        else if (zz.Tag[0] == 0xDA)
                        {
                            app = System.Text.Encoding.ASCII.GetString(zz.Value);
                        }
                    }
                }
            }

            return sd;
        }

        public static byte[] map2settings(SortedDictionary<string, string> map)
        {
            bool newApp = false;
            string app = String.Empty;
            string set = String.Empty;

            BerTlv bv = new BerTlv();
            BerTlv bvApp = null;
            BerTlv bvSet = null;
            BerTlv bvVar = null;

            foreach (KeyValuePair<string, string> entry in map)
            {
                string[] tokens = entry.Key.Split(new char[] { '.' });
                if (tokens.Length == 3)
                {
                    if (tokens[0].CompareTo(app) != 0)
                    {
                        if (newApp)
                            newApp = false;

                        app = tokens[0];
                        set = tokens[1];

                        bvApp = new BerTlv();
                        bvApp.AddTag(0xDA, System.Text.Encoding.ASCII.GetBytes(app));
                        bvSet = new BerTlv();
                        bvSet.AddTag(0xDB, System.Text.Encoding.ASCII.GetBytes(set));
                        bvApp.AddCompositeTag(0xEB, bvSet);
                        bv.AddCompositeTag(0xEA, bvApp);
                        newApp = true;
                    }
                    else if (tokens[1].CompareTo(set) != 0)
                    {
                        set = tokens[1];
                        bvSet = new BerTlv();
                        bvSet.AddTag(0xDB, System.Text.Encoding.ASCII.GetBytes(set));
                        bvApp.AddCompositeTag(0xEB, bvSet);
                    }
                }

                bvVar = new BerTlv();
                bvVar.AddTag(0xDC, System.Text.Encoding.ASCII.GetBytes(tokens[2]));
                bvVar.AddTag(0xDD, System.Text.Encoding.ASCII.GetBytes(entry.Value));

                if (bvSet != null)
                {
                    bvSet.AddCompositeTag(0xEC, bvVar);
                }
            }

            return bv.Encode();
        }
    }
}
