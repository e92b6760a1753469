// Operator division; the roster is grouped by it in this order.
public enum OperatorClass
{
    Assault,
    Support,
    Recon,
    Medic
}
