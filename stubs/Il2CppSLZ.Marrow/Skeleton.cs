using UnityEngine;
namespace Il2CppSLZ.Marrow
{
    public class Hand : Component { }
    public class BaseController : Component { }
    public class Gun : Component { }
}
