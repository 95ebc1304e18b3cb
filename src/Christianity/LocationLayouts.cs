/*
 * Holds four location layouts as text, one per chapel or church, each a '#' heading line and then
 * entries giving a prefab name, a '_' field, an x;y;z position and a qx;qy;qz;qw rotation. Within
 * each pair of chapels or churches the altar and cross spots match, while the marterl placement
 * and spawned creatures differ.
 */
namespace Christianity
{
    // layouts of the chapels and churches: prefab;_;x;y;z;qx;qy;qz;qw, one piece or spawner a line
    public partial class Locations
    {
        public const string LOCATION_MEADOWS_CHAPEL =
            "# meadows chapel\n" +
            "chaltar;_;0;0;3;0;0;0;1\n" +
            "standingcross;_;0;0;5;0;0;0;1\n" +
            "marterl;_;4;0;-4;0;0.7071068;0;0.7071068\n" +
            "spawner_monk;_;0;0;1;0;0;0;1\n" +
            "spawner_Boar;_;8;0;6;0;0;0;1\n" +
            "spawner_Neck;_;-8;0;6;0;0;0;1";

        public const string LOCATION_FOREST_CHAPEL =
            "# black forest chapel\n" +
            "chaltar;_;0;0;3;0;0;0;1\n" +
            "standingcross;_;0;0;5;0;0;0;1\n" +
            "marterl;_;-4;0;-4;0;-0.7071068;0;0.7071068\n" +
            "spawner_monk;_;0;0;1;0;0;0;1\n" +
            "spawner_Greydwarf;_;9;0;5;0;0;0;1\n" +
            "spawner_Greydwarf_Shaman;_;-9;0;5;0;0;0;1";

        public const string LOCATION_MOUNTAIN_CHURCH =
            "# mountain church\n" +
            "chaltar;_;0;0;6;0;0;0;1\n" +
            "standingcross;_;0;0;8;0;0;0;1\n" +
            "marterl;_;5;0;-6;0;0;0;1\n" +
            "spawner_monk;_;-1;0;2;0;0;0;1\n" +
            "spawner_monk;_;1;0;2;0;0;0;1\n" +
            "spawner_Wolf;_;10;0;0;0;0;0;1\n" +
            "spawner_Hatchling;_;-10;0;0;0;0;0;1";

        public const string LOCATION_MIST_CHURCH =
            "# mistlands church\n" +
            "chaltar;_;0;0;6;0;0;0;1\n" +
            "standingcross;_;0;0;8;0;0;0;1\n" +
            "marterl;_;-5;0;-6;0;0;0;1\n" +
            "spawner_monk;_;-1;0;2;0;0;0;1\n" +
            "spawner_monk;_;1;0;2;0;0;0;1\n" +
            "spawner_Seeker;_;10;0;0;0;0;0;1\n" +
            "spawner_Tick;_;-10;0;0;0;0;0;1";
    }
}
