/*
 * What the world grid knows about one point: ground height and whether it can be walked on.
 */
public struct NodeData
{
    public float height;
    public bool walkable;
}
