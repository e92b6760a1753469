// Highway biomes in road order; Outskirts is the starting look.
public enum BiomeType
{
    Outskirts,
    Underpass,
    BackwaterTown,
    AridDesert,
    LowlandMarsh,
    Southshore
}
