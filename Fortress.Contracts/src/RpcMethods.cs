namespace Fortress.Contracts;
