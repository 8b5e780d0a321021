global using BaseLogged = Galdetix.Ns1.Dodl2Dl5.BaseLogged;
