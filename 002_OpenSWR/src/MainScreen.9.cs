using Godot;
using OpenSWR.Data;
using OpenSWR.Sim;

public partial class MainScreen : Node2D
{
}
