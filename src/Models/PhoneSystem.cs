namespace SelveLor.Models;

public enum PhoneSystem
{
    Cyteren,
    Fonaria
}
