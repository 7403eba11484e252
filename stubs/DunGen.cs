// Stand-in for DunGen (the host's dungeon generator): the tile and dungeon types src/ names.
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public class Tile : MonoBehaviour { }

    public class Dungeon : MonoBehaviour
    {
        public List<Tile> AllTiles { get; } = new List<Tile>();
    }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { }
}
