Shader "Inferno/LumaKey" { }
