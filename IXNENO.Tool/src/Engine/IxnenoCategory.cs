/*
 * Declares two element categories with explicit values 0 and 1, unaffected by member order.
 */
namespace IXNENO.Tool.Engine;

/// <summary>Category a generated element is created in.</summary>
public enum IxnenoCategory
{
    GenericModel = 0,
    Mass = 1,
}
