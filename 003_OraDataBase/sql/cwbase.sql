-- orcl, user cwbase10_9999: the bureau's meter register that UpdateMeter writes, and the dictionaries
-- it turns names into codes with. PostgreSQL dialect.
create table jl_qj_jlqj (
    f_guid varchar(100) primary key,
    f_djbh varchar(100),
    f_djlx varchar(100),
    f_kjqj varchar(100),
    f_code varchar(100),
    f_djzt varchar(100),
    f_date varchar(100),
    f_zdr varchar(100),
    f_note varchar(100),
    f_chdate varchar(100),
    f_crdate varchar(100),
    f_ejdw varchar(100),
    f_sjdw varchar(100),
    f_lb varchar(100),
    f_zqddjyq varchar(100),
    f_jlqjmc varchar(100),
    f_ggxh varchar(100),
    f_clfw varchar(100),
    f_zqddj varchar(100),
    f_ccbh varchar(100),
    f_cljz varchar(100),
    f_jdzq varchar(100),
    f_yxrq varchar(100),
    f_jddw varchar(100),
    f_txqk varchar(100),
    f_zsbh varchar(100),
    f_zt varchar(100),
    f_bfrq varchar(100),
    f_bfyy varchar(100),
    f_bzq varchar(100),
    f_aqfh varchar(100),
    f_hjjc varchar(100),
    f_myjs varchar(100),
    f_gckz varchar(100),
    f_zljc varchar(100),
    f_hnjl varchar(100),
    f_cnjl varchar(100),
    f_jdlb varchar(100),
    f_gllb varchar(100),
    f_jdfy varchar(100),
    f_tbrq varchar(100),
    f_syzt varchar(100),
    f_sccj varchar(100),
    f_ylws varchar(100),
    f_jdrq varchar(100),
    f_jczd varchar(100),
    f_azd varchar(100),
    f_csmc varchar(100),
    f_bhfw varchar(100),
    f_jld varchar(100),
    f_qyrq varchar(100),
    f_jdjg varchar(100),
    f_hnjlxq varchar(100),
    f_zbh varchar(100),
    f_qrrq varchar(100),
    f_syxz varchar(100),
    f_sj varchar(100)
);

-- Units: second-level unit, third-level unit, station and place of use, by name and code.
create table view_jl_dw1234 (
    f_ejdwbh varchar(100),
    f_sjdwmc varchar(100),
    f_sjdwbh varchar(100),
    f_jczdmc varchar(100),
    f_jczdbh varchar(100),
    f_cfddmc varchar(100),
    f_cfddbh varchar(100)
);

-- Devices: category, name, maker, model and range, by name and code.
create table view_jl_dic_cjgg (
    f_lbmc varchar(100),
    f_lbbh varchar(100),
    f_qjmc varchar(100),
    f_qjmcbh varchar(100),
    f_cjmc varchar(100),
    f_cjbh varchar(100),
    f_ggxhmc varchar(100),
    f_ggbh varchar(100),
    f_fw varchar(100),
    f_qjxxbh varchar(100)
);
create table jl_dic_zqddj (
    f_qjmc varchar(100),
    f_zqddjbh varchar(100)
);
create table jl_dic_clcs (
    f_qjmc varchar(100),
    f_clcs varchar(100),
    f_clcsbh varchar(100)
);
create table jl_dic_cljz (
    f_qjmc varchar(100),
    f_cljzmc varchar(100),
    f_cljzbh varchar(100)
);
create table jl_dic_jddw (
    f_jddwmc varchar(100),
    f_jddwbh varchar(100),
    f_syzt varchar(100)
);

-- Oracle's one-argument to_number, which the next F_DJBH query calls.
create function to_number(text) returns numeric as $$ select $1::numeric $$ language sql immutable;
