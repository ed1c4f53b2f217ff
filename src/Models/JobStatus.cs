namespace SolveLin.Core.Models;
